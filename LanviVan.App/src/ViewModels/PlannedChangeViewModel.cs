using LanviVan.Core.Abstractions;
using LanviVan.Core.Platform;

namespace LanviVan.App.ViewModels;

/// <summary>One tickable row of a tool's plan.</summary>
/// <remarks>
/// The tick is written straight through to <see cref="PlannedChange.Selected"/>, because the whole
/// analysis, ticks included, is what the session is given to run and what the history lines are
/// taken from.
/// </remarks>
public sealed class PlannedChangeViewModel : ObservableObject
{
    public PlannedChangeViewModel(PlannedChange change) => Model = change;

    /// <summary>The change as the tool planned it.</summary>
    public PlannedChange Model { get; }

    /// <summary>Whether the change will be made.</summary>
    public bool IsSelected
    {
        get => Model.Selected;
        set
        {
            // Raised only on a real flip: the module keeps running totals that move by one row per
            // notice.
            if (Model.Selected == value)
            {
                return;
            }

            Model.Selected = value;
            OnPropertyChanged();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Raised when the tick really changes.</summary>
    public event EventHandler? SelectionChanged;

    public string Description => Model.Description;

    /// <summary>What the change acts on: a path, a key, a command line.</summary>
    public string Target => Model.Target;

    public bool HasTarget => !string.IsNullOrWhiteSpace(Model.Target);

    /// <summary>The space it frees, empty when it frees none.</summary>
    public string SizeText => Model.BytesReclaimed > 0 ? ByteSize.Format(Model.BytesReclaimed) : string.Empty;

    /// <summary>The extra confirmation the change asks for, or null.</summary>
    public string? SecondConfirmation => Model.SecondConfirmation;

    public bool HasSecondConfirmation => !string.IsNullOrWhiteSpace(Model.SecondConfirmation);

    public override string ToString() => Description;
}
