using System.Collections.ObjectModel;
using System.Globalization;
using LanviVan.App.Services;
using LanviVan.Core.Background;
using LanviVan.Core.Boot;
using LanviVan.Core.Logging;
using LanviVan.Core.Watchdog;

namespace LanviVan.App.ViewModels;

/// <summary>
/// The screen for Brightfix Plus. Every change is written to the <c>plus.json</c> file and then
/// given to Task Scheduler.
/// </summary>
public sealed class PlusViewModel : ObservableObject
{
    private readonly LicenseViewModel _license;
    private readonly Workbench _workbench;
    private readonly IDialogService _dialogs;
    private readonly Preferences _preferences;
    private readonly PlusSettingsStore _store;
    private readonly ActionLogger _logger;
    private readonly BackgroundStateStore _state;
    private readonly BackgroundTaskManager? _tasks;

    /// <summary>The id of the module that lists the apps winget can update.</summary>
    public const string AppUpdateToolId = "app-updates";

    private PlusSettings _settings;

    /// <summary>The Watchdog alerts raised recently.</summary>
    public ObservableCollection<RecentAlertViewModel> RecentAlerts { get; } = new();

    /// <summary>The apps found on this PC, each with a tickbox.</summary>
    public ObservableCollection<AutoUpdateAppViewModel> AutoUpdateApps { get; } = new();

    /// <summary>True while a reload is going on, so switching a box back on does not write a setting.</summary>
    private bool _loading;
    private string? _cannotScheduleReason;
    private string? _syncMessage;

    public PlusViewModel(
        LicenseViewModel license,
        Workbench workbench,
        IDialogService dialogs,
        Preferences preferences,
        ActionLogger logger,
        BackgroundTaskManager? tasks,
        int watchdogCheckCount,
        bool isPortable)
    {
        _license = license;
        _workbench = workbench;
        _dialogs = dialogs;
        _preferences = preferences;
        _logger = logger;
        _tasks = tasks;
        _store = new PlusSettingsStore(logger);
        _state = new BackgroundStateStore(logger);
        // Must be loaded before Alerts is built below, because each toggle takes its starting
        // state from these settings.
        _settings = _store.Load();

        IsPortable = isPortable;
        HasWatchdogChecks = watchdogCheckCount > 0;

        // Set once here. RefreshAsync later replaces it with what the task manager reports, or
        // with the same text when there is none.
        if (isPortable)
        {
            _cannotScheduleReason = "Autopilot and Watchdog need Brightfix installed on this PC. A copy run from a USB drive or a folder never schedules anything, so it leaves nothing running behind when the drive is unplugged.";
        }

        // Day names in the user's language.
        var culture = CultureInfo.CurrentCulture;
        Days = Enum.GetValues<DayOfWeek>()
            .Select(d => new DayChoice(
                d,
                culture.DateTimeFormat.GetAbbreviatedDayName(d),
                culture.DateTimeFormat.GetDayName(d)))
            .ToList();
        Alerts = new ObservableCollection<AlertToggleViewModel>(
            BackgroundAlertKinds.All.Select(k => new AlertToggleViewModel(k, _settings.IsAlertOn(k.Id), OnAlertChanged)));

        LearnAboutPlusCommand = new RelayCommand(_ => dialogs.OpenWebPage("https://product.example/plus"));
        DismissHintCommand = new RelayCommand(_ =>
        {
            _preferences.PlusHintDismissed = true;
            OnPropertyChanged(nameof(ShowTuneUpHint));
        });

        RunAutopilotNowCommand = new AsyncRelayCommand(
            _ => RunNowAsync(),
            _ => IsLicensed && _workbench.IsNotBusy);
        EarlierCommand = new RelayCommand(_ => MoveHour(-1), _ => CanChangeSwitches);
        LaterCommand = new RelayCommand(_ => MoveHour(1), _ => CanChangeSwitches);

        // A licence change can lock or unlock every switch and command. OnAccessChanged also
        // resyncs the schedule.
        _license.AccessChanged += (_, _) => OnAccessChanged();
        // Run now is only offered while nothing else is running.
        _workbench.BusyChanged += (_, _) => RunAutopilotNowCommand.RaiseCanExecuteChanged();
        _workbench.PropertyChanged += OnWorkbenchChanged;

        // Learn which apps this PC has the moment Update your programs has looked.
        _workbench.ToolChecked += (_, module) =>
        {
            if (module.Id == AppUpdateToolId && module.Analysis is { } analysis)
            {
                OnAppsChecked(analysis);
            }
        };

        LoadAutoUpdateApps();
    }

    public bool IsPortable { get; }

    /// <summary>False while this version has no Watchdog checks.</summary>
    public bool HasWatchdogChecks { get; }

    // ----------------------------------------------------------------------
    // What Plus is, and the state of it
    // ----------------------------------------------------------------------

    public bool IsLicensed => _license.Access.CanUsePlusFeatures;

    /// <summary>Shown on a copy without Plus.</summary>
    public bool ShowHomeLine => !IsLicensed;

    public string Title => "Brightfix Plus";

    public string WhatItDoes => "Plus looks after this PC for you. Autopilot does the same safe tidy up as Tune Up once a week, with a restore point first, and everything it does is listed in History and undo. Watchdog tells you when something changes that is worth a look. Startup Time History keeps a record of every startup and tells you if startup becomes clearly slower. Fixing things yourself is always free.";

    public string HomeLine => "Brightfix Plus can do the safe tidy up for you every week and tell you when something changes. Everything else stays free.";

    public string LearnAboutPlusText => "Learn about Plus";

    /// <summary>What the licence allows, or why the switches are locked.</summary>
    public string StatusText
    {
        get
        {
            if (_license.Access.CanUsePlusFeatures)
            {
                return "Autopilot, Watchdog alerts and Startup Time History are unlocked. Everything for fixing your PC by hand stays free for everyone.";
            }

            return Core.Licensing.LicenseWording.PlusLockedNote(_license.Access) ?? string.Empty;
        }
    }

    public string StatusTone
    {
        get
        {
            if (_license.Access.CanUsePlusFeatures)
            {
                return "Good";
            }

            // A licence on reminder is shown as a warning, and any other locked state as
            // information.
            return _license.Access.Plus == Core.Licensing.PlusAccess.OnReminder ? "Warning" : "Info";
        }
    }

    /// <summary>
    /// True only when the switches should do something when turned on. A copy running from a
    /// USB drive cannot schedule anything, so it must never offer to.
    /// </summary>
    public bool CanChangeSwitches => IsLicensed && CannotScheduleReason is null;

    /// <summary>
    /// Stays usable while on even when it could no longer be turned on, so it can always be
    /// switched off, as <see cref="Change"/> allows.
    /// </summary>
    public bool CanUseAutopilotSwitch => AutopilotOn || CanChangeSwitches;

    /// <summary>Usable while on, so it can always be switched off; see <see cref="CanUseAutopilotSwitch"/>.</summary>
    public bool CanUseWatchdogSwitch => WatchdogOn || CanChangeSwitches;

    /// <summary>Usable while on, so it can always be switched off; see <see cref="CanUseAutopilotSwitch"/>.</summary>
    public bool CanUseStartupHistorySwitch => StartupHistoryOn || CanChangeSwitches;

    /// <summary>
    /// Why turning something on cannot do anything yet, or null when it can. Kept separate from
    /// <see cref="CanChangeSwitches"/> so turning a switch off still works while it is shown.
    /// </summary>
    public string? CannotScheduleReason
    {
        get => _cannotScheduleReason;
        private set
        {
            // SetProperty returns false when the value is unchanged. The dependent notifications
            // and command refreshes are then skipped.
            if (!SetProperty(ref _cannotScheduleReason, value)) return;
            OnPropertyChanged(nameof(CanChangeSwitches));
            OnPropertyChanged(nameof(CanUseAutopilotSwitch));
            OnPropertyChanged(nameof(CanUseWatchdogSwitch));
            OnPropertyChanged(nameof(CanUseStartupHistorySwitch));
            OnPropertyChanged(nameof(HasCannotScheduleReason));
            EarlierCommand.RaiseCanExecuteChanged();
            LaterCommand.RaiseCanExecuteChanged();
            RaiseAppUpdates();
        }
    }

    /// <summary>
    /// Only shown on a licensed copy. An unlicensed copy explains itself through StatusText
    /// instead.
    /// </summary>
    public bool HasCannotScheduleReason => IsLicensed && CannotScheduleReason is not null;

    /// <summary>
    /// Why saving or a schedule sync went wrong, or null. Deliberately not <see cref="CannotScheduleReason"/>:
    /// this is usually transient.
    /// </summary>
    public string? SyncMessage
    {
        get => _syncMessage;
        private set
        {
            if (SetProperty(ref _syncMessage, value)) OnPropertyChanged(nameof(HasSyncMessage));
        }
    }

    public bool HasSyncMessage => !string.IsNullOrWhiteSpace(SyncMessage);

    // ----------------------------------------------------------------------
    // Autopilot
    // ----------------------------------------------------------------------

    public IReadOnlyList<DayChoice> Days { get; }

    public bool AutopilotOn
    {
        get => _settings.AutopilotOn;
        set
        {
            // Bindings often write back the value they just read. The equality check avoids a
            // needless save and schedule sync.
            if (value == _settings.AutopilotOn) return;

            // Records when it was last switched on; switching off keeps the date.
            Change(_settings with
            {
                AutopilotOn = value,
                AutopilotOnSince = value ? DateTimeOffset.Now : _settings.AutopilotOnSince
            });
        }
    }

    public DayChoice? SelectedDay
    {
        // First would throw on a missing day. Days is built from every DayOfWeek value, so a match
        // is always found.
        get => Days.First(d => d.Day == _settings.AutopilotDay);
        set
        {
            if (value is null || value.Day == _settings.AutopilotDay) return;
            Change(_settings with { AutopilotDay = value.Day });
        }
    }

    /// <summary>
    /// "t" is the culture's short time pattern, so the hour shows as the user expects it.
    /// </summary>
    public string HourText => _settings.AutopilotTime.ToString("t", CultureInfo.CurrentCulture);

    public RelayCommand EarlierCommand { get; }
    public RelayCommand LaterCommand { get; }

    private void MoveHour(int by)
    {
        // Wraps round midnight and always lands on the hour.
        var hour = (Math.Clamp(_settings.AutopilotHour, 0, 23) + by + 24) % 24;
        Change(_settings with { AutopilotHour = hour, AutopilotMinute = 0 });
    }

    /// <summary>What the schedule says.</summary>
    public string ScheduleText => AutopilotOn
        ? $"Runs {AutopilotSchedule.Describe(_settings.AutopilotDay, _settings.AutopilotTime)} when the PC is on and plugged in. If the PC is off or on battery then, it runs the next time you sign in or Brightfix checks."
        : "Off. Turn it on to have the safe tidy up done every week.";

    public string LastAutopilotText
    {
        get
        {
            var state = _state.Load();
            return AutopilotWording.LastRunLine(
                state.LastAutopilot,
                state.LastSkippedAt,
                state.LastSkippedReason);
        }
    }

    public AsyncRelayCommand RunAutopilotNowCommand { get; }

    /// <summary>Runs the Autopilot tidy up now and records the result.</summary>
    private async Task RunNowAsync()
    {
        var result = await _workbench.RunAutopilotNowAsync();
        // Null means nothing ran. The recorded state is then left as it was.
        if (result is null) return;

        // Recorded so "Last run" shows it.
        var when = DateTimeOffset.Now;
        // A completed run replaces the last run and clears any skip. A run that did not complete
        // records only the skip, so the previous completed run stays visible.
        _state.Update(s => result.Completed
            ? s with
            {
                LastAutopilot = new AutopilotRunRecord
                {
                    When = when, Completed = true,
                    Changes = result.Changes, BytesCleared = result.BytesCleared, Summary = result.Summary,
                    ReportFile = result.ReportFile
                },
                LastSkippedAt = null, LastSkippedReason = null
            }
            : s with { LastSkippedAt = when, LastSkippedReason = result.Summary });
        OnPropertyChanged(nameof(LastAutopilotText));
    }

    // ----------------------------------------------------------------------
    // Watchdog
    // ----------------------------------------------------------------------

    public bool WatchdogOn
    {
        get => _settings.WatchdogOn;
        set
        {
            if (value == _settings.WatchdogOn) return;
            Change(_settings with { WatchdogOn = value });
        }
    }

    public ObservableCollection<AlertToggleViewModel> Alerts { get; }

    public string WatchdogText
    {
        get
        {
            if (!HasWatchdogChecks) return "Watchdog's checks are not in this version yet. Your choices here are kept for when they are.";
            return WatchdogOn
                ? "Checks every 6 hours and a few minutes after you sign in. Only what is new is shown, in at most one Windows notification a day for all of Brightfix."
                : "Off. Turn it on to be told when something changes that is worth a look.";
        }
    }

    public string LastWatchdogText
    {
        get
        {
            var run = _state.Load().LastWatchdog;
            return run is null
                ? "Watchdog has not checked yet."
                : "Last check " + AutopilotWording.When(run.When) + ": " + run.Summary;
        }
    }

    public string StartupHistoryLabel => "Startup Time History";

    public string StartupHistoryWhatItDoes => "Keeps a record of every startup on this PC and tells you once when startup becomes clearly slower, with what probably caused it. The record stays on this PC, and the Startup Time Check shows it.";

    public string StartupSlowerAlertLabel => "Tell me when startup gets slower";

    public string StartupSlowerAlertNote => "Only for a lasting change, never for one slow startup.";

    public bool StartupHistoryOn
    {
        get => _settings.StartupHistoryOn;
        set
        {
            if (value == _settings.StartupHistoryOn) return;
            // Records when it was last switched on, as Autopilot does.
            Change(_settings with
            {
                StartupHistoryOn = value,
                StartupHistoryOnSince = value ? DateTimeOffset.Now : _settings.StartupHistoryOnSince
            });
        }
    }

    /// <summary>Saved directly, without touching the schedule.</summary>
    public bool StartupSlowerAlertOn
    {
        get => _settings.StartupSlowerAlertOn;
        set
        {
            // This does not go through Change. It needs no licence check and never resyncs the
            // schedule, since it schedules nothing itself.
            if (_loading || value == _settings.StartupSlowerAlertOn) return;
            _settings = _settings with { StartupSlowerAlertOn = value };
            if (!_store.Save(_settings)) SyncMessage = "Brightfix could not save this change. The log has the details.";
            OnPropertyChanged(nameof(StartupSlowerAlertOn));
        }
    }

    public string StartupHistoryText => StartupHistoryOn
        ? "Records each startup a few minutes after you sign in. Nothing on the PC is changed."
        : "Off. Turn it on to keep a record of how long each startup takes.";

    /// <summary>How much has been recorded so far.</summary>
    public string StartupHistoryRecordText => StartupHistoryWording.RecordLine(
        StartupHistoryStore.ForThisPc(_logger).Load(), DateTimeOffset.Now);

    public bool HasRecentAlerts => RecentAlerts.Count > 0;

    private void LoadRecentAlerts()
    {
        RecentAlerts.Clear();

        // Only shown on a licensed copy.
        if (IsLicensed)
        {
            // An unlicensed copy always ends with an empty list. HasRecentAlerts is false there.
            foreach (var alert in _state.Load().RecentAlerts)
            {
                RecentAlerts.Add(new RecentAlertViewModel(alert, StopReminding));
            }
        }

        OnPropertyChanged(nameof(HasRecentAlerts));
    }

    /// <summary>
    /// Stops Watchdog reminding about one alert and takes it out of the list. It is raised again
    /// if it changes.
    /// </summary>
    private void StopReminding(RecentAlert alert)
    {
        // Acknowledge returns how many alerts it accepted. With zero, the stored list is left
        // untouched so the alert stays shown.
        if (WatchdogBackgroundCheck.Acknowledge(_logger, new[] { alert.Key }) > 0)
        {
            _state.Update(s => s with { RecentAlerts = RecentAlertList.Without(s.RecentAlerts, alert.Key) });
            LoadRecentAlerts();
            _dialogs.Notify("Watchdog will not remind you about this again unless it changes.", NoticeTone.Good);
            return;
        }

        _dialogs.Notify("Watchdog is checking right now, or this has changed since. Try again in a minute.", NoticeTone.Info);
    }

    /// <summary>One alert switched. Written at once.</summary>
    private void OnAlertChanged(string kind, bool on)
    {
        // Ignored during a reload, so the values just loaded are not written straight back.
        if (_loading) return;
        _settings = _settings.WithAlert(kind, on);
        _store.Save(_settings);
    }

    // ----------------------------------------------------------------------
    // Keeping apps up to date
    // ----------------------------------------------------------------------

    public string AppUpdatesLabel => "Keep my apps up to date";

    public string AppUpdatesWhatItDoes => "Once a week with Autopilot, Brightfix installs updates for the apps you tick below. Browsers, Windows parts and the frameworks other programs need are left alone.";

    public string NewAppsLine => "New apps are not added automatically. Tick them here when you want them kept up to date.";

    public string NoAppListYet => "Brightfix has not checked your apps yet. Open Update your programs and press Check, and the apps with updates show here.";

    public bool HasAutoUpdateApps => AutoUpdateApps.Count > 0;

    public bool ShowNoAppListYet => !HasAutoUpdateApps;

    public bool CanTurnOnAppUpdates
    {
        // App updates run with Autopilot, so Autopilot must already be on.
        get { return CanChangeSwitches && _settings.AutopilotOn; }
    }

    public bool CanUseAppUpdatesSwitch
    {
        // Stays usable while on even when it could no longer be turned on, so it can always be
        // switched off.
        get { return _settings.AppUpdatesOn || CanTurnOnAppUpdates; }
    }

    /// <summary>How many of the found apps are ticked.</summary>
    private int TickedCount => AutoUpdateApps.Count(a => a.IsTicked && !a.IsExcluded);

    public string AppUpdatesText
    {
        get
        {
            // Both "Autopilot is off" cases give the same line. The second one covers the switch
            // left on after Autopilot was turned off.
            if (!_settings.AppUpdatesOn && !_settings.AutopilotOn)
            {
                return "App updates run with Autopilot. Turn Autopilot on first.";
            }

            if (!_settings.AppUpdatesOn)
            {
                return $"Off. Tick the apps you want kept up to date, then turn this on. {Plural(TickedCount)} ticked.";
            }

            if (!_settings.AutopilotOn)
            {
                return "App updates run with Autopilot. Turn Autopilot on first.";
            }

            var approved = AppAutoUpdateRules.Approved(_settings).Count;
            return $"On for {Plural(approved)}. To change the list, turn this off first.";
        }
    }

    public string LastAppUpdatesText => AppAutoUpdateWording.LastRunLine(_state.Load().LastAppUpdates);

    /// <summary>Keeps the ticked apps up to date when Autopilot runs.</summary>
    public bool AppUpdatesOn
    {
        get => _settings.AppUpdatesOn;
        set
        {
            if (value == _settings.AppUpdatesOn)
            {
                return;
            }

            if (value)
            {
                _ = TurnOnAppUpdatesAsync();
                return;
            }

            TurnOffAppUpdates();
        }
    }

    private async Task TurnOnAppUpdatesAsync()
    {
        // Lets the property setter return before the dialog opens, so the binding finishes its
        // write first. Until the consent is saved, AppUpdatesOn still reads false. Each early
        // return calls RaiseAppUpdates, which repaints the switch back to off.
        await Task.Yield();

        var ticked = AutoUpdateApps.Where(a => a.IsTicked && !a.IsExcluded).ToList();
        // Both "not allowed" and "nothing ticked" leave the settings untouched. The hint is only
        // worth showing when the switch could have been turned on.
        if (!CanTurnOnAppUpdates || ticked.Count == 0)
        {
            // Say why nothing happened when it could have been turned on.
            if (CanTurnOnAppUpdates)
            {
                _dialogs.Notify("Tick at least one app first.", NoticeTone.Info);
            }

            RaiseAppUpdates();
            return;
        }

        var confirmed = await _dialogs.ConfirmAsync(new DialogRequest
        {
            Title = "Keep these apps up to date?",
            Paragraphs = AppAutoUpdateWording.ConsentParagraphs(ticked.Count),
            Items = ticked.Select(a => new DialogItem(a.Name, a.Id)).ToList(),
            ConfirmText = "Turn on",
            TickText = "I understand Brightfix cannot roll an app back to its older version",
            Tone = DialogTone.Careful
        });

        if (!confirmed)
        {
            RaiseAppUpdates();
            return;
        }

        // The same list is stored as both the apps to update and the apps consented to. At the
        // moment of consent the two are therefore equal.
        var ids = ticked.Select(a => a.Id).ToList();
        var when = DateTimeOffset.Now;
        _settings = _settings with
        {
            AppUpdatesOn = true,
            AppUpdateIds = ids,
            // When, and for which apps, consent was given.
            AppUpdatesConsentAt = when,
            AppUpdatesConsentIds = ids
        };
        var saved = _store.Save(_settings);
        _logger.Action(AppAutoUpdateWording.ConsentLogLine(ids, when), "app-auto-updates",
            "plus.json: AppUpdatesOn, AppUpdateIds, AppUpdatesConsentAt, AppUpdatesConsentIds",
            saved ? "saved" : "could not be saved");
        if (!saved)
        {
            SyncMessage = "Brightfix could not save this change. The log has the details.";
        }

        RaiseAppUpdates();
    }

    private void TurnOffAppUpdates()
    {
        // Consent is cleared with the switch.
        _settings = _settings with
        {
            AppUpdatesOn = false, AppUpdatesConsentAt = null, AppUpdatesConsentIds = Array.Empty<string>()
        };
        var saved = _store.Save(_settings);
        _logger.Action("Keep my apps up to date was turned off.", "app-auto-updates",
            "plus.json: AppUpdatesOn false, consent cleared", saved ? "saved" : "could not be saved");
        if (!saved)
        {
            SyncMessage = "Brightfix could not save this change. The log has the details.";
        }

        RaiseAppUpdates();
    }

    /// <summary>
    /// One tickbox changed. Only saved while the switch is off: the switch keeps the ticks it was
    /// turned on with.
    /// </summary>
    private void OnTicksChanged()
    {
        // While the switch is on, tick changes are not saved. The approved list then stays exactly
        // what the consent covered.
        if (_loading || _settings.AppUpdatesOn) return;
        _settings = _settings with
        {
            AppUpdateIds = AutoUpdateApps.Where(a => a.IsTicked && !a.IsExcluded).Select(a => a.Id).ToList()
        };
        _store.Save(_settings);
        OnPropertyChanged(nameof(AppUpdatesText));
    }

    /// <summary>Update your programs has checked. Remember what it saw, and show it.</summary>
    private void OnAppsChecked(Core.Abstractions.AnalysisResult analysis)
    {
        var listed = WingetAppUpdateMachine.Candidates(analysis);
        var when = DateTimeOffset.Now;
        _state.Update(s => s with { KnownApps = AppAutoUpdateRules.MergeKnown(s.KnownApps, listed, when) });
        LoadAutoUpdateApps();
    }

    /// <summary>Rebuild the tickbox list from Plus's own settings and the record of what this PC has.</summary>
    private void LoadAutoUpdateApps()
    {
        // ToolChecked can fire on a worker thread, and an ObservableCollection bound to the UI
        // must only be changed on the dispatcher thread. Invoke is synchronous, so the list is
        // rebuilt before this call returns. With no Application, as in a test, the method runs
        // directly.
        if (System.Windows.Application.Current?.Dispatcher is { } dispatcher && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(LoadAutoUpdateApps);
            return;
        }

        // Ticks set while loading are not saved.
        var was = _loading;
        _loading = true;

        // Every ticked app is shown, even one not in the record, so it can still be unticked.
        var ticked = new HashSet<string>(_settings.AppUpdateIds ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        var known = _state.Load().KnownApps.ToList();
        // Compared case-insensitively to match the HashSet above. A placeholder uses its id as its
        // name and DateTimeOffset.MinValue as its date, so it sorts among the others by id.
        foreach (var id in ticked.Where(id => known.All(k => !string.Equals(k.Id, id, StringComparison.OrdinalIgnoreCase))))
        {
            known.Add(new KnownApp(id, id, null, null, DateTimeOffset.MinValue));
        }

        AutoUpdateApps.Clear();
        foreach (var app in known.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            // CanTick is set at creation because the rows are rebuilt here. RaiseAppUpdates keeps
            // it current afterwards.
            AutoUpdateApps.Add(new AutoUpdateAppViewModel(app, ticked.Contains(app.Id), OnTicksChanged)
            {
                CanTick = CanChangeTicks
            });
        }

        _loading = was;
        RaiseAppUpdates();
    }

    /// <summary>Tickable on a licensed copy, and never once the switch is on.</summary>
    private bool CanChangeTicks => IsLicensed && !_settings.AppUpdatesOn;

    /// <summary>Repaint every dependent line, including the row tickboxes, which need their own repaint because nothing about the switch told them it changed.</summary>
    private void RaiseAppUpdates()
    {
        // Called from both the UI thread and worker threads. It goes through the dispatcher for
        // the same reason as the list rebuild.
        if (System.Windows.Application.Current?.Dispatcher is { } dispatcher && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(RaiseAppUpdates);
            return;
        }

        foreach (var app in AutoUpdateApps)
        {
            app.CanTick = CanChangeTicks;
        }

        string[] names =
        {
            nameof(AppUpdatesOn), nameof(AppUpdatesText), nameof(LastAppUpdatesText),
            nameof(CanTurnOnAppUpdates), nameof(CanUseAppUpdatesSwitch), nameof(HasAutoUpdateApps),
            nameof(ShowNoAppListYet)
        };
        foreach (var name in names)
        {
            OnPropertyChanged(name);
        }
    }

    /// <summary>
    /// For example, 1 gives "1 app", and 0 or 3 give "0 apps" and "3 apps".
    /// </summary>
    private static string Plural(int count) => count == 1 ? "1 app" : $"{count} apps";

    // ----------------------------------------------------------------------
    // The soft suggestion after Tune Up
    // ----------------------------------------------------------------------

    /// <summary>
    /// Only on a copy without Plus, after a Tune Up the user ran, and never again once dismissed.
    /// </summary>
    public bool ShowTuneUpHint => !IsLicensed && !IsPortable && !_preferences.PlusHintDismissed
                                                            && _workbench.IsTuneDone
                                                            && !_workbench.LastRunWasAutopilot;
    public string TuneUpHint => "Want this done automatically every week? Brightfix Plus can do it.";

    public RelayCommand LearnAboutPlusCommand { get; }
    public RelayCommand DismissHintCommand { get; }

    // ----------------------------------------------------------------------
    // Refreshing, and keeping the schedule in step
    // ----------------------------------------------------------------------

    /// <summary>Reloads the settings from the file and repaints.</summary>
    public async Task RefreshAsync()
    {
        // Set while the alert toggles are reassigned. Their change callbacks would otherwise save
        // each one again.
        _loading = true;
        _settings = _store.Load();
        foreach (var alert in Alerts)
        {
            alert.IsOn = _settings.IsAlertOn(alert.Kind.Id);
        }
        _loading = false;
        RaiseAll();
        LoadRecentAlerts();
        LoadAutoUpdateApps();

        if (_tasks is null)
        {
            CannotScheduleReason = IsPortable
                ? "Autopilot and Watchdog need Brightfix installed on this PC. A copy run from a USB drive or a folder never schedules anything, so it leaves nothing running behind when the drive is unplugged."
                : null;
            return;
        }

        // Asked off the UI thread.
        var tasks = _tasks;
        // WhyItCannotSchedule may be slow, so it runs on a worker thread. Null means scheduling
        // can go ahead.
        CannotScheduleReason = await Task.Run(() => tasks.WhyItCannotSchedule());
    }

    /// <summary>
    /// Brings the Task Scheduler entries into line with the settings. Any switch change calls it.
    /// </summary>
    public async Task SyncAsync()
    {
        if (_tasks is null) return;

        // A snapshot is taken before going to the worker thread. The sync then uses the settings
        // and licence as they were at this change, even if another change lands meanwhile.
        var tasks = _tasks; var settings = _settings; var access = _license.Access;
        TaskSyncResult result;
        try
        {
            result = await Task.Run(() => tasks.Sync(settings, access, DateTime.Now));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A Task Scheduler fault must not take the window with it.
            _logger.Warning("Could not update the Plus schedule.", "plus", ex.Message);
            result = new TaskSyncResult(TaskSyncAction.Failed,
                "Windows would not update the schedule. The log has the details.");
        }

        // A successful sync clears any earlier message, including one left by a failed save.
        SyncMessage = result.Action == TaskSyncAction.Failed ? result.Message : null;
    }

    private void Change(PlusSettings next)
    {
        // A switch cannot be turned on when there is nothing to schedule or no licence; turning one
        // off is always allowed, so a setting can never be stuck on. Only a switch going from off to
        // on is refused, so another switch left on does not hold this one on.
        if (!CanChangeSwitches && ((next.AutopilotOn && !_settings.AutopilotOn) || (next.WatchdogOn && !_settings.WatchdogOn)
                                   || (next.StartupHistoryOn && !_settings.StartupHistoryOn)))
        {
            RaiseAll();
            return;
        }

        _settings = next;
        if (!_store.Save(next))
        {
            SyncMessage = "Brightfix could not save this change. The log has the details.";
        }
        RaiseAll();
        // Not awaited. SyncAsync catches its own failures, so an exception is never left
        // unobserved here.
        _ = SyncAsync();
    }

    /// <summary>Repaint and resync the moment the licence changes, so the schedule follows it.</summary>
    private void OnAccessChanged()
    {
        RaiseAll();
        RunAutopilotNowCommand.RaiseCanExecuteChanged();
        EarlierCommand.RaiseCanExecuteChanged();
        LaterCommand.RaiseCanExecuteChanged();
        _ = SyncAsync();
    }

    private void OnWorkbenchChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The hint follows Tune Up.
        if (e.PropertyName is nameof(Workbench.TuneState) or nameof(Workbench.IsTuneDone))
        {
            OnPropertyChanged(nameof(ShowTuneUpHint));
        }
    }

    private void RaiseAll()
    {
        // Settings can change off the UI thread, so repaint on it.
        if (System.Windows.Application.Current?.Dispatcher is { } dispatcher && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(RaiseAll);
            return;
        }

        string[] names =
        {
            nameof(IsLicensed), nameof(ShowHomeLine), nameof(StatusText), nameof(StatusTone), nameof(CanChangeSwitches),
            nameof(HasCannotScheduleReason), nameof(AutopilotOn), nameof(SelectedDay), nameof(HourText), nameof(ScheduleText),
            nameof(LastAutopilotText), nameof(WatchdogOn), nameof(WatchdogText), nameof(LastWatchdogText),
            nameof(ShowTuneUpHint), nameof(StartupHistoryOn), nameof(StartupSlowerAlertOn), nameof(StartupHistoryText),
            nameof(StartupHistoryRecordText), nameof(CanUseAutopilotSwitch), nameof(CanUseWatchdogSwitch),
            nameof(CanUseStartupHistorySwitch)
        };
        foreach (var name in names)
        {
            OnPropertyChanged(name);
        }

        RaiseAppUpdates();
    }
}
