using LanviVan.Core.Background;

namespace LanviVan.App.ViewModels;

/// <summary>
/// One installed app in the auto-update list, its checkbox state, and the still-frame preview
/// it shows while a run rolls. The lavender tick itself is the shared native CheckBox.
/// </summary>
public sealed partial class AutoUpdateAppViewModel : ObservableObject
{
    private readonly Action _changed;
    private bool _isTicked;
    private bool _canTick;

    public AutoUpdateAppViewModel(KnownApp app, bool isTicked, Action changed)
    {
        // The Note falls back to the Id when no available version is given, including blank or
        // whitespace.
        App = app;
        _changed = changed;
        // Worked out once here. A later change to the library's rules does not reach this row.
        Excluded = AppAutoUpdateRules.ExclusionFor(app.Id);
        // An excluded app always starts unticked, even if it was saved as ticked.
        _isTicked = isTicked && Excluded is null;
    }

    /// <summary>The app as the library names it.</summary>
    public KnownApp App { get; }

    public string Id => App.Id;
    public string Name => App.Name;

    /// <summary>Which rule keeps it unticked, or null.</summary>
    public AppExclusion? Excluded { get; }

    /// <summary>The dim line under the name: why, when there is a reason, else the outgoing and incoming versions.</summary>
    public string Note => Excluded is { } e
        ? AppAutoUpdateRules.ReasonText(e)
        : string.IsNullOrWhiteSpace(App.Available)
            ? App.Id
            : $"{App.Version} to {App.Available}";

    /// <summary>Whether the checkbox can be ticked at all; the list fills it in.</summary>
    /// <remarks>
    /// A library exclusion, whichever list it came from, always wins: the
    /// <see cref="AppAutoUpdateRules.Exclusions"/> list and the remote health check are two ways
    /// the library declines an app, and by this point it has
    /// declined it. Ticking one of those boxes would say "keep this updated when I run the lot",
    /// while RunNow would still leave it alone.
    /// </remarks>
    public bool CanTick
    {
        // Even when the list allows ticking, an exclusion keeps the box disabled. This mirrors the
        // rule that IsTicked enforces.
        get => _canTick && !IsExcluded;
        set => SetProperty(ref _canTick, value);
    }

    /// <summary>Whether the user has it ticked; a library exclusion holds it false.</summary>
    public bool IsTicked
    {
        get => _isTicked;
        set
        {
            // An excluded app refuses every write, so its tick stays false and _changed never
            // fires for it. An unchanged value also returns early.
            if (IsExcluded || !SetProperty(ref _isTicked, value))
            {
                return;
            }

            _changed();
        }
    }
}
