namespace LanviVan.Core.Platform;

/// <summary>
/// The text size the user picked. <see cref="System"/> is zero so a default settings object follows Windows.
/// </summary>
public enum TextSize
{
    /// <summary>Use Windows' own text scale factor.</summary>
    System,

    /// <summary>The designed size.</summary>
    Normal,

    /// <summary>A quarter larger.</summary>
    Large,

    /// <summary>Half as large again.</summary>
    Larger,

    /// <summary>
    /// The settings page's name for <see cref="Larger"/>; one value, so a saved size always matches a choice.
    /// </summary>
    ExtraLarge = Larger,
}
