using System.Linq;

namespace LanviVan.App.ViewModels.Pages;

/// <summary>One row for something that starts with Windows, used in Start App and Review on <c>SpeedUpPage.xaml</c>.
/// Startup Apps use <see cref="IsService"/> <c>false</c>; Services use <c>true</c> and read as
/// Automatic, Manual or Turns on, Turns off rather than plain On and Off.
/// </summary>
public sealed class StartupItemViewModel : ObservableObject
{
    public StartupItemViewModel(FindingViewModel finding, PlannedChangeViewModel? change, bool isService = false)
    {
        Finding = finding;
        _change = change;
        // Only the exact text "On" counts as on; any other value, including null, reads as off.
        IsOnNow = finding.Value == "On";
        IsService = isService;
    }

#region Properties

    private readonly PlannedChangeViewModel? _change;

    /// <summary>Drives wording for Services: they are never just switched on and off, and the original
    /// startup type has to be kept so the Restore Point can put it back.
    /// </summary>
    public bool IsService { get; }

    /// <summary>The underlying Brightfix finding, kept so Review can show the same
    /// reason why a row is suggested off and the same note alert, without recomputing advice in the page.
    /// </summary>
    public FindingViewModel Finding { get; }

    public string Name => Finding.Label;
    public string Note => Finding.Note ?? string.Empty;
    public bool HasNote => Finding.HasNote;
    /// <summary>
    /// Any tone other than Warning collapses to Quiet, so the page needs just two styles.
    /// </summary>
    public string Tone => Finding.Tone == "Warning" ? "Warning" : "Quiet";

    /// <summary>Which icon styles the alert behind the info button, and it matches the findings page.
    /// </summary>
    public string NoteIconKey => Finding.Tone == "Warning"
        ? "Icon.Warning" : IsLocked ? "Icon.Lock" : "Icon.ShieldOk";

    public string Detail => Finding.Detail;

    /// <summary>What is on right now.</summary>
    public bool IsOnNow { get; }

    /// <summary>Brightfix lists these but will not change them, shown as Off or Kept on with no switch.
    /// </summary>
    public bool IsLocked => _change == null;

    public bool IsSwitchable => !IsLocked;

    /// <summary>The switch: on means the setting is left on, off means it is changed. It starts from
    /// where it is, so a row that is switched back off is simply not changed.
    /// </summary>
    public bool IsOn
    {
        // The plan stores whether this row changes, not the target state, so XOR flips the current
        // state only when the change is selected. An on row with its change ticked reads off.
        get => _change != null ? IsOnNow ^ _change.IsSelected : IsOnNow;
        set
        {
            // Locked rows ignore the switch, so bindings cannot tick a change that does not exist.
            if (_change == null) return;
            // Selected only when the switch is moved away from where it is now, so putting it back
            // unticks the change.
            _change.IsSelected = value != IsOnNow;
            Refresh();
        }
    }

    /// <summary>True when Brightfix has asked for this to be changed, which is when the call to action banner is shown.
    /// </summary>
    public bool IsChanging => _change?.IsSelected ?? false;

#endregion

#region Advice

    /// <summary>This row's advice, if it has one. Read straight from the Brightfix finding rather
    /// than kept as a parallel copy.
    /// </summary>
    public LanviVan.Core.Startup.StartupAdvice? Advice => Finding.Model.Advice;

    /// <summary>
    /// Only a row that is on now can be suggested off; an advised change on an off row gets no
    /// badge.
    /// </summary>
    public bool IsSuggested => IsOnNow && (_change?.Model.Suggested ?? false);

    public bool IsKeepOn => IsOnNow && (Advice?.IsKeepOn ?? false);

    /// <summary>The badge above the reason, Suggested to turn off or Keep on, or null when this row
    /// has something to say and it is best not to have the decision pre made.
    /// </summary>
    public string? AdviceLabel => IsSuggested ? "Suggested to turn off" : IsKeepOn ? "Keep on" : null;
    public bool HasAdviceLabel => AdviceLabel != null;
    /// <summary>
    /// Only read when a label is shown, so the Good tone stands for Keep on.
    /// </summary>
    public string AdviceTone => IsSuggested ? "Accent" : "Good";
    public string? AdviceReason => Advice?.Reason;
    public bool HasAdviceReason => !string.IsNullOrWhiteSpace(AdviceReason);

    /// <summary>True when this row has something to say beyond being off, either side of the same switch.
    /// 
    /// A locked row has no advice panel, because there is nothing there to act on.
    /// </summary>
    public bool HasAdvice => !IsLocked && (HasAdviceLabel || HasAdviceReason);

    /// <summary>Everything this row can say, read straight off the columns for the screen reader,
    /// because the screen reader does not follow the box around the button into the panel below it.
    /// 
    /// <see cref="StateText"/> always leads, so the split between On and Kept on still shows
    /// on a suggested row rather than being swallowed by its suggestion.
    /// </summary>
    public string SpokenHelp => HasAdvice
        ? string.Join(". ", new[] { StateText, AdviceLabel, AdviceReason }
            .Where(s => !string.IsNullOrWhiteSpace(s)))
        : StateText;

    /// <summary>Ticks a suggestion, and never unticks one. The switch works in both directions: this
    /// only raises the direction the page suggested, because everything else is already where it is
    /// and casting it back would be a second suggestion of the same kind.
    /// </summary>
    public void TickSuggestion()
    {
        // Returns without raising notifications when nothing changes, so a bulk tick does not
        // refresh rows that are already ticked or have no change.
        if (!IsSuggested || _change == null || _change.IsSelected) return;
        _change.IsSelected = true;
        Refresh();
    }

    /// <summary>What the column next to the switch says, in the same words as the Brightfix page.
    /// Service rows read Automatic and Manual rather than On and Turns off.
    /// </summary>
    public string StateText =>
        IsLocked
            ? (IsOnNow ? "Kept on" : "Off")
            : IsChanging
                ? (IsOn ? "Turns on" : IsService ? "Manual" : "Turns off")
                : IsOn ? (IsService ? "Automatic" : "On") : "Off";

    /// <summary>What the switch says out loud, from the row rather than from the cast, so it stays
    /// stable when the cast does not raise its own change notification.
    /// </summary>
    public string SwitchName => IsService
        ? (IsOn ? "Set to Manual: " : "Keep automatic: ") + Name
        : (IsOn ? "Switch off " : "Switch on ") + Name;

#endregion

    /// <summary>Raises change notifications for everything that can be different, which the page uses
    /// after it has ticked rows elsewhere: the plan is the source of truth and the rows only show it.
    /// </summary>
    public void Refresh()
    {
        // Advice and label properties are left out because they depend only on the current state
        // and the model, which this row never changes.
        OnPropertyChanged(nameof(IsOn));
        OnPropertyChanged(nameof(IsChanging));
        OnPropertyChanged(nameof(StateText));
        OnPropertyChanged(nameof(SwitchName));
        OnPropertyChanged(nameof(SpokenHelp));
    }
}
