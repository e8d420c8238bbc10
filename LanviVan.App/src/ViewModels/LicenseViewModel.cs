/*
 * Keeps one cached TechnicianAccess from the LicenseService and derives every text, tone and flag
 * shown about the license from it through LicenseWording and Editions. Each change of access,
 * whether from Refresh, entering, removing, starting the trial or claiming the Plus year, passes
 * the service's new result to Apply. Apply stores it, re-reads whether technician records exist,
 * raises change notifications and command re-queries, then raises AccessChanged. The
 * Technician-mode switch reads and writes the shared Preferences and listens to its
 * PropertyChanged, so a change made elsewhere shows here too.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using LanviVan.App.Services;
using LanviVan.Core.Licensing;

namespace LanviVan.App.ViewModels;

/// <summary>
/// Everything the app shows about the license: what this PC can do, pasting a new license, the
/// Technician-mode switch, the Tools tab's license section and Settings' editions block.
/// There is no account here; licences come by email and are pasted in.
/// </summary>
public sealed class LicenseViewModel : ObservableObject
{
    private readonly LicenseService _service;
    private readonly Preferences _preferences;
    private readonly IDialogService _dialogs;
    /// <summary>
    /// Assigned only in the constructor and in Apply; every derived property reads this one value.
    /// </summary>
    private TechnicianAccess _access;
    /// <summary>
    /// Feeds both CanTurnOnTechnicianMode and TechnicianModeNote, and is re-read in Apply alongside
    /// the access.
    /// </summary>
    private bool _hasRecords;
    private bool _isEntering;
    private string _pastedText = string.Empty;
    private string _entryMessage = string.Empty;
    private string _entryTone = "Info";

    public LicenseViewModel(LicenseService service, Preferences preferences, IDialogService dialogs)
    {
        _service = service;
        _preferences = preferences;
        _dialogs = dialogs;
        // Assigned directly rather than through Apply, so construction raises no notifications and
        // no AccessChanged.
        _access = service.Evaluate(true);
        _hasRecords = service.HasTechnicianRecords();

        ShowEntryCommand = new RelayCommand(_ => IsEntering = true);
        // Enabled only while the pasted text is not blank; the PastedText setter re-queries this.
        UseLicenseCommand = new RelayCommand(_ => UseLicense(), _ => !string.IsNullOrWhiteSpace(PastedText));
        CancelEntryCommand = new RelayCommand(_ =>
        {
            IsEntering = false;
            PastedText = string.Empty;
            EntryMessage = string.Empty;
        });
        // Enabled while HasLicenseFile holds; Apply re-queries it after every change of access.
        RemoveLicenseCommand = new AsyncRelayCommand(_ => RemoveAsync(), _ => HasLicenseFile);
        // The link is read from _access when the command runs, so it follows the latest access
        // rather than the one at construction.
        GetLicenseCommand = new RelayCommand(_ => dialogs.OpenWebPage(LicenseWording.GetLicenseLink(_access).Url));
        StartTrialCommand = new RelayCommand(_ => StartTrial(), _ => CanStartTrial);
        ClaimFoundersCommand = new RelayCommand(_ => ClaimFounders(), _ => CanClaimFounders);
        preferences.PropertyChanged += OnPreferenceChanged;
    }

    /// <summary>What the user has.</summary>
    public TechnicianAccess Access => _access;

    public event EventHandler? AccessChanged;

    /// <summary>
    /// Re-evaluates and goes through Apply, so every bound property and AccessChanged listener
    /// catches up.
    /// </summary>
    public void Refresh() => Apply(_service.Evaluate(true));

    // -------------------------------------------------------------------
    //  What this PC can do
    // -------------------------------------------------------------------

    public bool CanUseTechnicianFeatures => _access.CanUseTechnicianFeatures;
    public bool IsLocked => !CanUseTechnicianFeatures;

    /// <summary>Whether the try-it-out month can still start: no license at all, nothing earlier.</summary>
    public bool CanStartTrial => _access.Kind == AccessKind.NotStarted;

    public string LockedTitle => LicenseWording.LockedTitle(_access);
    public string LockedNote => LicenseWording.NeedsLicenseNote(_access);
    /// <summary>
    /// "Info" while the trial can still start, "Warning" once it cannot.
    /// </summary>
    public string LockedTone => CanStartTrial ? "Info" : "Warning";

    public bool Allows(Feature feature) => Editions.Allows(_access, feature);

    // -------------------------------------------------------------------
    //  Technician mode
    // -------------------------------------------------------------------

    public bool CanTurnOnTechnicianMode => Editions.CanTurnOnTechnicianMode(_access, _preferences.TechnicianMode, _hasRecords);
    public string TechnicianModeNote => LicenseWording.TechnicianModeNote(_access, _hasRecords);

    public bool TechnicianModeSwitch
    {
        get => _preferences.TechnicianMode;
        set
        {
            // Setting the same value does nothing and raises no notification.
            if (value == _preferences.TechnicianMode) return;
            if (value)
            {
                // A license is entered, or the first try-it-out month starts when Technician mode
                // is turned on. Otherwise there is nothing to turn on and the switch stays off.
                if (!CanTurnOnTechnicianMode)
                {
                    // The preference is left untouched, but the notification makes a toggled
                    // control read the getter again and fall back to off.
                    OnPropertyChanged(nameof(TechnicianModeSwitch));
                    return;
                }
                // Starting the trial comes before the preference is written, so the access is
                // already updated when Technician mode turns on.
                if (CanStartTrial) StartTrial();
            }
            // The preference's own notification lands in OnPreferenceChanged below.
            _preferences.TechnicianMode = value;
            OnPropertyChanged(nameof(TechnicianModeSwitch));
        }
    }

    private void StartTrial()
    {
        // Repeats the command's condition because the switch setter calls this directly.
        if (!CanStartTrial) return;
        Apply(_service.StartTrialIfNotStarted());
    }

    /// <summary>Turning Technician mode off elsewhere flips the switch back.</summary>
    private void OnPreferenceChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other preferences are ignored; only TechnicianMode affects this view model.
        if (e.PropertyName != nameof(Preferences.TechnicianMode)) return;
        OnPropertyChanged(nameof(TechnicianModeSwitch));
        // Re-read whether the mode can be turned on, so the switch matches the preference.
        OnPropertyChanged(nameof(CanTurnOnTechnicianMode));
    }

    // -------------------------------------------------------------------
    //  Editions (Settings)
    // -------------------------------------------------------------------

    public string EditionTitle => LicenseWording.EditionTitle(_access);
    public string EditionNote => LicenseWording.EditionNote(_access);

    /// <summary>
    /// Valid with a pending notice gives "Warning", Valid without one "Good", Grace "Info", Ended
    /// or TrialEnded "Warning", and any other kind "Good".
    /// </summary>
    public string EditionTone => _access.Kind switch
    {
        AccessKind.Valid => HasNotice ? "Warning" : "Good",
        AccessKind.Grace => "Info",
        AccessKind.Ended or AccessKind.TrialEnded => "Warning",
        _ => "Good"
    };

    /// <summary>
    /// True only for a valid license, unlike HasLicenseFile, which is also true when a saved
    /// license was rejected.
    /// </summary>
    public bool HasLicense => _access.ValidLicense != null;

    /// <summary>Whether there is something to remove: a valid license or a rejected one.</summary>
    public bool HasLicenseFile => _access.License.Status != LicenseStatus.Empty;

    /// <summary>
    /// These three are empty strings whenever there is no valid license.
    /// </summary>
    public string LicenseeText => _access.ValidLicense is { } license ? LicenseWording.Licensee(license) : string.Empty;
    public string UpdatesUntilText => _access.ValidLicense is { } license ? LicenseWording.UpdatesUntilLine(license) : string.Empty;
    public string LicenseIdText => _access.ValidLicense is { } license ? $"License {license.Id}" : string.Empty;

    public string? ProblemText => LicenseWording.SavedLicenseProblem(_access.License);
    public bool HasProblem => ProblemText != null;

    public string? FoundersText => LicenseWording.FoundersLine(_access.Founders);
    /// <summary>
    /// Hidden once Plus access is already valid, even if the founders line has text.
    /// </summary>
    public bool ShowFounders => FoundersText != null && _access.Plus != PlusAccess.Valid;
    public bool CanClaimFounders => _access.Founders.CanClaim;
    public string FoundersClaimText => "Claim my free Plus year";

    /// <summary>
    /// The plan-ending notice, checked against today's local date, wins; the founders one is used
    /// only when that is null.
    /// </summary>
    public string? NoticeText => LicenseWording.PlanEndingSoon(_access, DateOnly.FromDateTime(DateTime.Now))
        ?? LicenseWording.FoundersEndingSoon(_access.Founders);
    public bool HasNotice => NoticeText != null;

    public RelayCommand ClaimFoundersCommand { get; }

    private void ClaimFounders()
    {
        // Guarded again because the command's can-execute may be stale when it runs.
        if (!CanClaimFounders) return;
        Apply(_service.ClaimFounders());
        // The message says what happened with the claim.
        EntryMessage = _access.Founders.IsActive
            ? "Your free Plus year has started. Turn on Autopilot and Watchdog in Brightfix Plus below whenever you like."
            : "The free Plus year could not be claimed on this PC.";
        EntryTone = _access.Founders.IsActive ? "Good" : "Warning";
    }

    /// <summary>The clock warning, kept in one place so both screens show the same sentence.</summary>
    public bool ShowClockNote => _access.Trial.ClockLooksWrong || _access.Founders.ClockLooksWrong;
    public string ClockNote => "This PC's clock looks earlier than the last time Brightfix ran, " +
                               "so the trial counts from that later time. Check the date and time in Windows Settings.";

    /// <summary>
    /// Shown only when running portable and Technician features are locked.
    /// </summary>
    public bool ShowPortableNote => LanviVan.Core.Logging.LogPaths.IsPortable && IsLocked;
    public string PortableNote => "Using Brightfix from a USB drive for customers is part of the Technician license. " +
                                  "Everything for fixing this PC still works. The license is kept on the drive, so it goes wherever the drive goes.";

    public string GetLicenseText => LicenseWording.GetLicenseLink(_access).Label;
    public string PasteHint => "Copy the two license lines from your email: the line that starts with \"Brightfix\" and the " +
                               "long line of letters and numbers under it. Copying the whole email works too. Extra spaces or line breaks are fine.";
    public bool ShowGetLicense => _access.Kind != AccessKind.Valid;
    public string EnterButtonText => HasLicense ? "Enter a different license" : "Enter license";

    // -------------------------------------------------------------------
    //  Entering and removing a license
    // -------------------------------------------------------------------

    public RelayCommand ShowEntryCommand { get; }
    public RelayCommand UseLicenseCommand { get; }
    public RelayCommand CancelEntryCommand { get; }
    public AsyncRelayCommand RemoveLicenseCommand { get; }
    public RelayCommand GetLicenseCommand { get; }
    public RelayCommand StartTrialCommand { get; }

    public bool IsEntering { get => _isEntering; set => SetProperty(ref _isEntering, value); }

    public string PastedText
    {
        get => _pastedText;
        // Null is stored as an empty string; the command is re-queried only when the value
        // actually changed.
        set { if (SetProperty(ref _pastedText, value ?? string.Empty)) UseLicenseCommand.RaiseCanExecuteChanged(); }
    }

    public string EntryMessage
    {
        get => _entryMessage;
        // HasEntryMessage is derived from this, so it is notified together with it.
        private set { if (SetProperty(ref _entryMessage, value)) OnPropertyChanged(nameof(HasEntryMessage)); }
    }

    public bool HasEntryMessage => !string.IsNullOrEmpty(EntryMessage);
    public string EntryTone { get => _entryTone; private set => SetProperty(ref _entryTone, value); }

    private void UseLicense()
    {
        LicenseEntryResult result = _service.Enter(PastedText);
        EntryMessage = result.Message;
        // Saved with a Valid result gives "Good"; saved with any other kind, or not saved at all,
        // gives "Warning".
        EntryTone = result.Saved ? result.Access.Kind == AccessKind.Valid ? "Good" : "Warning" : "Warning";
        // Only a saved entry clears the text and closes the panel, so a rejected paste stays in
        // place for correcting.
        if (result.Saved)
        {
            PastedText = string.Empty;
            IsEntering = false;
        }
        // Applied whether or not it was saved, since the result carries an access in both cases.
        Apply(result.Access);
    }

    private async Task RemoveAsync()
    {
        // Cancelling the dialog returns before the service is touched, so nothing changes and no
        // message is set.
        if (!await _dialogs.ConfirmAsync(new DialogRequest
        {
            Title = "Remove the license from this copy?",
            Paragraphs =
            [
                "Technician mode will need a license again. Your jobs, reports and procedures stay where they are, " +
                "and everything outside Technician mode keeps working.",
                "Keep a copy of the license text if you want to enter it again later."
            ],
            ConfirmText = "Remove license",
            CancelText = "Keep it"
        }))
        {
            return;
        }
        // The message is set after Apply, so it appears once the cleared access is in place.
        Apply(_service.Remove());
        EntryMessage = "The license was removed.";
        EntryTone = "Info";
    }

    private void Apply(TechnicianAccess access)
    {
        _access = access;
        // Actions such as claiming or removing may change the records, so this is refreshed
        // together with the access.
        _hasRecords = _service.HasTechnicianRecords();
        // Lists the properties that depend on _access or _hasRecords; a new property of that kind
        // has to be added here or its binding keeps the old value.
        foreach (var name in new[]
        {
            nameof(Access), nameof(CanUseTechnicianFeatures), nameof(IsLocked), nameof(CanStartTrial),
            nameof(LockedTitle), nameof(LockedNote), nameof(LockedTone),
            nameof(CanTurnOnTechnicianMode), nameof(TechnicianModeNote),
            nameof(EditionTitle), nameof(EditionNote), nameof(EditionTone),
            nameof(HasLicense), nameof(HasLicenseFile), nameof(LicenseeText), nameof(UpdatesUntilText), nameof(LicenseIdText),
            nameof(ProblemText), nameof(HasProblem), nameof(ShowClockNote), nameof(ShowPortableNote),
            nameof(ShowGetLicense), nameof(EnterButtonText), nameof(GetLicenseText),
            nameof(FoundersText), nameof(ShowFounders), nameof(CanClaimFounders), nameof(NoticeText), nameof(HasNotice)
        })
        {
            OnPropertyChanged(name);
        }
        // Only these three commands depend on the access; the entry and link commands need no
        // re-query.
        RemoveLicenseCommand.RaiseCanExecuteChanged();
        StartTrialCommand.RaiseCanExecuteChanged();
        ClaimFoundersCommand.RaiseCanExecuteChanged();
        // Raised last, so listeners see the stored access and already-notified properties.
        AccessChanged?.Invoke(this, EventArgs.Empty);
    }
}
