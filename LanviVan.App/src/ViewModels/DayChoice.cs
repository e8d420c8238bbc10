using System;

namespace LanviVan.App.ViewModels;

/// <summary>
/// One day, as the window gives it to a chip.
/// </summary>
public sealed record DayChoice(DayOfWeek Day, string Label, string FullName)
{
    /// <summary>
    /// The full name is what a screen reader or a plain list shows for the chip.
    /// </summary>
    public override string ToString() => FullName;
}
