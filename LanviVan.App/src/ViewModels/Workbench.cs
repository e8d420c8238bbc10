using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Globalization;
using LanviVan.App.Services;
using LanviVan.Core;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Background;
using LanviVan.Core.History;
using LanviVan.Core.Jobs;
using LanviVan.Core.Logging;
using LanviVan.Core.Navigation;
using LanviVan.Core.Platform;
using LanviVan.Core.Procedures;
using LanviVan.Core.Progress;
using LanviVan.Core.Reporting;
using LanviVan.Core.Safety;
using LanviVan.Core.Scoring;
using System.Windows.Threading;

namespace LanviVan.App.ViewModels;

public sealed partial class Workbench : ObservableObject, IModuleRunner
{
    public const string HealthCheckId = "health-check";
    public const string SnapshotId = "system-snapshot";
    public const string StartupId = "startup-manager";

    const int LogCapacity = 500;

    readonly ToolkitSession _session;
    readonly IDialogService _dialogs;
    readonly RunHistory _history;
    readonly DurationHistory _durations;
    readonly DispatcherTimer _progressTimer;
    RunEstimator? _estimator;
    bool _measureRun;
    DateTimeOffset _timeLeftChanged;
    readonly Dictionary<string, int> _phaseUnits = new(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> _dontMeasure = new(StringComparer.OrdinalIgnoreCase);
    CancellationTokenSource? _cancellation;
    bool _isBusy;
    ModuleViewModel? _activeModule;
    double _progressPercent;
    bool _progressIsIndeterminate;
    double _stepPercent;
    ProgressStage _stage = ProgressStage.None;
    bool _askingToStop;
    SafetyNetState _safetyNetState;
    DateTimeOffset? _latestRestorePoint;
    bool _logFlushQueued;
    readonly Queue<LogEntry> _pendingLog = new();

    public ToolkitSession Session => _session;

    public ObservableCollection<LogLineViewModel> LogLines { get; } = new();
    public ObservableCollection<ModuleViewModel> Modules { get; }
    public ObservableCollection<RecommendationViewModel> Recommendations { get; } = new();
    public ObservableCollection<ScoreReasonViewModel> ScoreReasons { get; } = new();
    public ObservableCollection<FactViewModel> MachineFacts { get; } = new();
    public ObservableCollection<HistoryItemViewModel> History { get; } = new();
    public ObservableCollection<HistoryItemViewModel> RecentHistory { get; } = new();
    public RelayCommand CancelCommand { get; }
    public AsyncRelayCommand RunTuneUpCommand { get; }
    public RelayCommand OpenReportCommand { get; }
    public RelayCommand DismissTuneUpCommand { get; }
    public AsyncRelayCommand UndoFromHistoryCommand { get; }
    public RelayCommand OpenHistoryReportCommand { get; }

    public Workbench(ToolkitSession session, IDialogService dialogs)
    {
        _session = session;
        _dialogs = dialogs;
        _history = new RunHistory(session.Logger);
        _durations = new DurationHistory(session.Logger);

        _progressTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        _progressTimer.Tick += (_, _) => RefreshEstimate();

        Modules = new ObservableCollection<ModuleViewModel>(session.Modules.Select(m => new ModuleViewModel(m, this)));

        // Stop stays disabled while a stop is already under way or while the stop question is
        // open, so it cannot be asked twice.
        CancelCommand = new RelayCommand(_ => CancelAsync(), _ => IsBusy && !IsStopping && !_askingToStop);

        RunTuneUpCommand = new AsyncRelayCommand(_ => RunTuneUpAsync(), _ => !IsBusy);
        // A path passed with the command wins. Without one, the last report is opened, and the
        // command is disabled when neither exists.
        OpenReportCommand = new RelayCommand(p => OpenReport(p as string ?? LastReportPath), p => (p as string ?? LastReportPath) is not null);
        DismissTuneUpCommand = new RelayCommand(_ => TuneState = TuneUpState.Idle, null);
        // Undo from History is blocked while any run is going. A parameter that is not a history
        // item does nothing.
        UndoFromHistoryCommand = new AsyncRelayCommand(p => p is HistoryItemViewModel item ? UndoFromHistoryAsync(item) : Task.CompletedTask, _ => !IsBusy);
        OpenHistoryReportCommand = new RelayCommand(p =>
        {
            if (p is HistoryItemViewModel item) OpenReport(item.Entry.ReportFile);
        }, null);

        // The logger can be written from any thread. Marshal to the UI thread once per posting,
        // and cap the list so a long-running session does not grow it without bound.
        session.Logger.EntryWritten += OnLogEntry;
    }

    public ModuleViewModel? Find(string id) => Modules.FirstOrDefault(m => m.Id == id);

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Dependent properties, commands and the event are raised only when the value really
            // changes.
            if (!SetProperty(ref _isBusy, value)) return;
            OnPropertyChanged(nameof(IsNotBusy));
            RefreshAllCommands();
            BusyChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool IsNotBusy => !IsBusy;

    /// <summary>Opens whatever address a .md file points at. Only ever called for links in content
    /// ships with the app, so this is not an open door for arbitrary links.</summary>
    public void OpenLink(string link)
    {
        if (link.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            _dialogs.OpenWebPage(link);
        }
        else if (link.StartsWith("ms-settings:", StringComparison.OrdinalIgnoreCase))
        {
            _dialogs.OpenSettingsPage(link);
        }
        else if (link.StartsWith("brightfix:", StringComparison.OrdinalIgnoreCase))
        {
            // Links to pages inside the app.
            PageLinkRequested?.Invoke(this, link);
        }
    }

    public event EventHandler<string>? PageLinkRequested;

    /// <summary>What to do before a tool that must never run unattended is allowed to run.</summary>
    public Func<ModuleViewModel, Task>? BeforeDriverInstall { get; set; }

    public event EventHandler? BusyChanged;
    public event EventHandler<RecordedRun>? RunRecorded;

    /// <summary>What a module reported when it was last checked.</summary>
    public event EventHandler<ModuleViewModel>? ToolChecked;

    void AppendHistory(HistoryEntry entry, IReadOnlyList<string>? lines = null)
    {
        _history.Append(entry);
        RunRecorded?.Invoke(this, new RecordedRun(entry, lines ?? []));
    }

    #region Progress

    public ModuleViewModel? ActiveModule
    {
        get => _activeModule;
        private set => SetProperty(ref _activeModule, value);
    }

    string _progressMessage = string.Empty;
    public string ProgressMessage
    {
        get => _progressMessage;
        private set
        {
            // Do not let work already running move the text off "Stopping" while it unwinds.
            if (IsStopping && value.Length > 0) return;
            SetProperty(ref _progressMessage, value);
        }
    }

    public double ProgressPercent
    {
        get => _progressPercent;
        private set => SetProperty(ref _progressPercent, value);
    }

    public bool ProgressIsIndeterminate
    {
        get => _progressIsIndeterminate;
        private set => SetProperty(ref _progressIsIndeterminate, value);
    }

    /// <summary>How far through the current phase the run is.</summary>
    public double StepPercent
    {
        get => _stepPercent;
        private set => SetProperty(ref _stepPercent, value);
    }

    string _timeLeftText = string.Empty;
    public string TimeLeftText
    {
        get => _timeLeftText;
        private set
        {
            if (SetProperty(ref _timeLeftText, value)) OnPropertyChanged(nameof(HasTimeLeft));
        }
    }

    public bool HasTimeLeft => !string.IsNullOrEmpty(TimeLeftText);

    /// <summary>Which part of the run is going, in order, and roughly how much of that part there
    /// is. The units are arbitrary; what matters is how they compare with each other and with the
    /// durations recorded against the same keys on this computer.</summary>
    static (string Key, int Units) Step(string key, int units = 1) => (key, units);

    void Begin(ModuleViewModel? module, CancellationTokenSource cancellation, string message, params (string Key, int Units)[] steps)
    {
        _cancellation = cancellation;
        // Each run starts with no stage, so a stop before the first report is never asked about.
        _stage = ProgressStage.None;
        IsStopping = false;
        ActiveModule = module;
        ProgressMessage = message;
        ProgressPercent = 0;
        StepPercent = 0;
        ProgressIsIndeterminate = true;
        TimeLeftText = string.Empty;
        // Runs are not measured unless the caller says the run finished properly. End records
        // durations only when this flag is set.
        _measureRun = false;
        _dontMeasure.Clear();
        _phaseUnits.Clear();
        foreach (var (key, units) in steps) _phaseUnits[key] = units;

        var now = DateTimeOffset.Now;
        // Planned phases are estimated from durations recorded on this computer, scaled by their
        // units. The fallback prices a phase that was not planned, entered later, at one unit.
        _estimator = new RunEstimator(steps.Select(s => new PlannedPhase(s.Key, _durations.Estimate(s.Key, s.Units))), now,
            key => _durations.Estimate(key, 1));
        // The first planned phase is entered here. Callers that loop over several phases enter
        // each later one themselves.
        if (steps.Length > 0) _estimator.Enter(steps[0].Key, now);
        // MinValue makes the 3 second gate already open, so the first figure of a run is never
        // held back by the previous run's timing.
        _timeLeftChanged = DateTimeOffset.MinValue;
        RefreshEstimate();
        _progressTimer.Start();
        IsBusy = true;
    }

    void End()
    {
        _progressTimer.Stop();
        if (_estimator is not null)
        {
            // Phases marked as not worth measuring are left out of the recorded durations.
            foreach (var measured in _estimator.Finish(DateTimeOffset.Now, _measureRun))
            {
                // This check runs before recording, so a phase marked here is never written, even
                // when the run as a whole is measured.
                if (_dontMeasure.Contains(measured.Key)) continue;
                // Durations are recorded per unit so a later run with a different selection size
                // can scale them. A phase with no planned units counts as 1.
                _durations.Record(measured.Key, measured.Took, _phaseUnits.GetValueOrDefault(measured.Key, 1));
            }
            _estimator = null;
        }

        IsBusy = false;
        _cancellation = null;
        IsStopping = false;
        ActiveModule = null;
        ProgressMessage = string.Empty;
        ProgressPercent = 0;
        StepPercent = 0;
        ProgressIsIndeterminate = false;
        TimeLeftText = string.Empty;
    }

    Progress<ToolProgress> CreateProgress() => new(progress =>
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            // Invoke blocks the reporting thread until the UI has handled the report, so reports
            // reach OnProgress in the order they were sent.
            dispatcher.Invoke(() => OnProgress(progress));
            return;
        }
        OnProgress(progress);
    });

    void OnProgress(ToolProgress progress)
    {
        if (progress.Stage != ProgressStage.None) _stage = progress.Stage;
        ProgressMessage = progress.Message;
        if (_estimator is not null)
        {
            var key = PhaseKeys.For(progress.Stage, progress.ModuleId);
            if (key is not null) _estimator.Report(key, progress.PercentComplete, progress.At);
        }
        RefreshEstimate();
    }

    void RefreshEstimate()
    {
        if (_estimator is null) return;
        var now = DateTimeOffset.Now;
        var estimate = _estimator.Estimate(now);
        ProgressIsIndeterminate = estimate.IsIndeterminate;
        ProgressPercent = estimate.Fraction * 100;
        StepPercent = estimate.StepFraction * 100;
        var text = IsStopping ? string.Empty : TimeLeftFor(estimate);
        // The time-left text moves at most once every 3 seconds, so the figure does not flicker on
        // every 500 ms tick. It changes at once when it first appears, when it goes blank, and
        // when the run starts overrunning.
        if (text != TimeLeftText && (text.Length == 0 || TimeLeftText.Length == 0
            || estimate.IsOverrunning || now - _timeLeftChanged >= TimeSpan.FromSeconds(3)))
        {
            TimeLeftText = text;
            _timeLeftChanged = now;
        }
    }

    static string TimeLeftFor(RunEstimate estimate)
    {
        if (estimate.IsIndeterminate || estimate.Remaining is not { } remaining) return string.Empty;
        // Hide the early guess. On second run it is wrong often enough that saying nothing for the
        // first seconds is kinder than saying one figure and then a different one.
        if (estimate.Elapsed < TimeSpan.FromSeconds(2) && remaining < TimeSpan.FromSeconds(20)) return string.Empty;
        return estimate.IsOverrunning ? "Taking a little longer than expected" : Words.TimeLeft(remaining);
    }

    bool _isStopping;
    public bool IsStopping
    {
        get => _isStopping;
        private set
        {
            // The null check is there because IsStopping can change before CancelCommand has been
            // assigned.
            if (SetProperty(ref _isStopping, value)) CancelCommand?.RaiseCanExecuteChanged();
        }
    }

    async Task CancelAsync()
    {
        var cancellation = _cancellation;
        if (cancellation is null || IsStopping || _askingToStop) return;

        // Stopping part way is the one thing that can leave a change made with nothing recording how
        // far it got, so that case is asked about. Everything else stops as soon as the tool notices.
        if (_stage is ProgressStage.Applying or ProgressStage.Undoing)
        {
            // The flag disables Stop while the question is open, and the finally block clears it
            // whatever the dialog does.
            _askingToStop = true;
            CancelCommand.RaiseCanExecuteChanged();
            bool stop;
            try
            {
                stop = await _dialogs.ConfirmAsync(new DialogRequest
                {
                    Title = "Stop now?",
                    Paragraphs = ["Brightfix is part way through making changes. If you stop now, anything already changed stays changed.", "History lists what was done."],
                    ConfirmText = "Stop", CancelText = "Keep going"
                });
            }
            finally { _askingToStop = false; CancelCommand.RaiseCanExecuteChanged(); }
            // Stopping only applies to the run that was going when the question was asked.
            if (!stop || cancellation != _cancellation) return;
        }

        ProgressMessage = "Stopping";
        IsStopping = true;
        TimeLeftText = string.Empty;
        cancellation.Cancel();
    }

    #endregion

    #region Machine state

    string _machineSummary = "Reading this computer";
    public string MachineSummary
    {
        get => _machineSummary;
        private set => SetProperty(ref _machineSummary, value);
    }

    string _restorePointStatus = "Checking System Protection";
    public string RestorePointStatus
    {
        get => _restorePointStatus;
        private set => SetProperty(ref _restorePointStatus, value);
    }

    bool _restoreWarning;
    public bool RestoreWarning
    {
        get => _restoreWarning;
        private set
        {
            if (!SetProperty(ref _restoreWarning, value)) return;
            OnPropertyChanged(nameof(RestoreTone));
            OnPropertyChanged(nameof(RestoreValue));
        }
    }

    public string RestoreTone => RestoreWarning ? "Warning" : "Good";
    public string RestoreValue => RestoreWarning ? "Off" : "On";

    string _driveLabel = "System drive";
    public string DriveLabel
    {
        get => _driveLabel;
        private set => SetProperty(ref _driveLabel, value);
    }

    string _driveFreeText = string.Empty;
    public string DriveFreeText
    {
        get => _driveFreeText;
        private set => SetProperty(ref _driveFreeText, value);
    }

    string _driveNote = string.Empty;
    public string DriveNote
    {
        get => _driveNote;
        private set => SetProperty(ref _driveNote, value);
    }

    public bool IsElevated { get; } = ElevationService.IsElevated();

    public string ElevationTone => IsElevated ? "Good" : "Warning";
    public string ElevationStatus => IsElevated ? "Running as administrator" : "Not running as administrator. Most tools will not work.";

    public void RefreshDrive()
    {
        try
        {
            // The fallback root is used only when the system directory has no root.
            var root = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
            var info = new DriveInfo(root);
            DriveLabel = $"Drive {root.TrimEnd('\\')}";
            DriveFreeText = $"{ByteSize.Format(info.AvailableFreeSpace)} free";
            DriveNote = $"of {ByteSize.Format(info.TotalSize)}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            DriveFreeText = "Could not read";
            DriveNote = string.Empty;
        }
    }

    #endregion

    #region Health score

    bool _hasHealthScore;
    /// <summary>Only true once a Health Check has produced a score. False on first launch and after
    /// a check was blocked, so the badge can say it has not been worked out yet rather than
    /// showing the next tool's number.</summary>
    public bool HasHealthScore
    {
        get => _hasHealthScore;
        private set => SetProperty(ref _hasHealthScore, value);
    }

    int _healthPoints;
    /// <summary>Kept as a number as well as the text, so changing something moves this and does
    /// not just change a string.</summary>
    public int HealthPoints
    {
        get => _healthPoints;
        private set => SetProperty(ref _healthPoints, value);
    }

    string _healthScoreText = "--";
    public string HealthScoreText
    {
        get => _healthScoreText;
        private set => SetProperty(ref _healthScoreText, value);
    }

    string _healthBandText = "Not checked yet";
    public string HealthBandText
    {
        get => _healthBandText;
        private set => SetProperty(ref _healthBandText, value);
    }

    string _healthSummary = "Health Check runs by itself when Brightfix opens. It only looks and changes nothing.";
    public string HealthSummary
    {
        get => _healthSummary;
        private set => SetProperty(ref _healthSummary, value);
    }

    string _healthTone = "Info";
    public string HealthTone
    {
        get => _healthTone;
        private set => SetProperty(ref _healthTone, value);
    }

    /// <summary>What the score is and is not about, printed once on the score page rather than
    /// once per reason, which would bury the reasons.</summary>
    public string HealthCoverage => "The score covers antivirus, the firewall, Windows Update, drive health, free space, pending restarts, damage in Windows' own files, Windows' own stability record and, by a few points at most, devices that are not working. Temporary files, caches, startup programs, privacy settings, memory speed and event log errors never affect it.";

    void ShowScore(AnalysisResult healthCheck)
    {
        // A blocked check leaves the previous score and reasons as they were.
        if (healthCheck.BlockedReason is not null) return;
        // Memory and device problems are scored from their own report so the three numbers can
        // never disagree with each other.
        var memoryDevices = HealthScorer.FromOtherTools(Find("memory-devices")?.Analysis?.Findings);
        var score = HealthScorer.Score(healthCheck.Findings.Concat(memoryDevices));
        var reasons = score.Deductions
            .Where(d => d.Points > 0)
            .Select(d => new ScoreReasonViewModel
            {
                Title = $"{d.Label}: {d.Value}",
                Detail = $"{d.Reason} {d.Advice}",
                PointsText = $"-{d.Points.ToString(CultureInfo.CurrentCulture)}"
            })
            .Concat(score.NotChecked.Select(question => new ScoreReasonViewModel
            {
                Title = $"Could not check {question}",
                Detail = "Running Brightfix as administrator usually answers this.",
                PointsText = string.Empty
            }))
            .ToList();

        // Written in the same place as every other observable property so the binding sees the
        // change on the right thread.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            // The score and its reasons are set together in one dispatcher call, so the page never
            // shows a new score next to old reasons.
            HealthPoints = score.Points;
            HealthScoreText = score.Points.ToString(CultureInfo.CurrentCulture);
            HealthBandText = score.BandLabel;
            HealthSummary = HealthScorer.Summarise(score);
            HealthTone = score.Band switch { HealthBand.Good => "Good", HealthBand.Fair => "Warning", HealthBand.Poor => "Problem", _ => "Info" };
            ScoreReasons.Clear();
            foreach (var item in reasons) ScoreReasons.Add(item);
            HasHealthScore = true;
        });
    }

    void BuildRecommendations()
    {
        var items = Modules
            .Where(m => m.Analysis is not null)
            .SelectMany(m => m.Analysis!.Findings.Select(f => (Module: m, Finding: f)))
            .Where(x => x.Finding.Severity is FindingSeverity.Warning or FindingSeverity.Problem)
            .OrderByDescending(x => x.Finding.Severity)
            .Take(4)
            .Select(x => new RecommendationViewModel
            {
                Title = $"{x.Finding.Label}: {x.Finding.Value}",
                Detail = x.Finding.Detail ?? string.Empty,
                Tone = x.Finding.Severity == FindingSeverity.Problem ? "Problem" : "Warning",
                Module = x.Module
            })
            .ToList();

        Application.Current?.Dispatcher.Invoke(() =>
        {
            Recommendations.Clear();
            foreach (var item in items) Recommendations.Add(item);
            // HasRecommendations is computed from the collection, so it is raised by hand after
            // the collection is refilled.
            OnPropertyChanged(nameof(HasRecommendations));
        });
    }

    public bool HasRecommendations => Recommendations.Count > 0;

    #endregion

    #region Startup

    /// <summary>Runs the standard page load: reads the machine and checks what state the last run
    /// left behind.</summary>
    public async Task InitializeAsync()
    {
        var restorePoints = _session.RestorePoints;
        // The availability check can take a while, so it runs on a worker thread and its answer
        // is applied back here.
        var availability = await Task.Run(restorePoints.CheckAvailability);
        // Any outcome except Available, including an unknown one, counts as no safety net.
        RestoreWarning = availability.Outcome is not RestorePointOutcome.Available;
        RestorePointStatus = availability.Outcome switch
        {
            RestorePointOutcome.Available => "One is made before any change.",
            RestorePointOutcome.SystemProtectionOff => "System Protection is off, so Windows cannot make a restore point. Turn it on in System Properties, or Brightfix will ask before each change.",
            RestorePointOutcome.NoSystemRestore => "This edition of Windows has no System Restore. Brightfix will ask before each change.",
            _ => availability.Message
        };
        SetSafetyNet(availability.Outcome switch
        {
            RestorePointOutcome.Available => SafetyNetState.Protected,
            RestorePointOutcome.SystemProtectionOff => SafetyNetState.Off,
            RestorePointOutcome.NoSystemRestore => SafetyNetState.NotOnThisEdition,
            _ => SafetyNetState.Unavailable
        });
        // The latest restore point date is read only when restore points are available. Both this
        // read and the history load run without being awaited, so the first checks are not held
        // up.
        if (!RestoreWarning) _ = RefreshRestorePointAsync();
        RefreshDrive();
        _ = LoadHistoryAsync();

        // The snapshot is checked before the health check. The checks run one at a time because
        // AnalyzeAsync returns at once while busy.
        await (Find(SnapshotId) is { } snapshot ? AnalyzeAsync(snapshot) : Task.CompletedTask);

        // Then check the machine once, without changing anything, so the first screen says
        // something useful rather than every number being a grey dash.
        await (Find(HealthCheckId) is { } healthCheck ? AnalyzeAsync(healthCheck) : Task.CompletedTask);
    }

    #endregion

    #region Analyzing

    public async Task AnalyzeAsync(ModuleViewModel module)
    {
        if (IsBusy || !module.IsAvailable) return;
        using var cts = new CancellationTokenSource();
        try
        {
            Begin(module, cts, $"Checking {module.Name}", Step(PhaseKeys.Analyze(module.Id), 1));
            var before = module.Stage;
            module.Stage = ToolStage.Checking;

            try
            {
                await AnalyzeCoreAsync(module, cts.Token);
                // A blocked check is not a measurement of how long the check takes.
                _measureRun = module.Analysis is { BlockedReason: null };
            }
            catch (OperationCanceledException)
            {
                module.RestoreStageFromAnalysis();
                // A check stopped on a module that was never checked goes back to NotChecked
                // rather than to a stage implied by an absent analysis.
                if (before == ToolStage.NotChecked) module.Stage = ToolStage.NotChecked;
                _dialogs.Notify($"The check of {module.Name} was stopped.", NoticeTone.Info);
            }
        }
        finally { End(); }
    }

    public async Task<bool> CheckManyAsync(IEnumerable<ModuleViewModel> modules)
    {
        var toCheck = modules.Where(m => m.IsAvailable).ToList();
        if (IsBusy || toCheck.Count == 0) return false;

        var completed = false;
        using var cts = new CancellationTokenSource();
        try
        {
            Begin(null, cts, "Checking", [.. toCheck.Select(m => Step(PhaseKeys.Analyze(m.Id), 1))]);
            try
            {
                foreach (var module in toCheck)
                {
                    // A stop between modules is noticed before the next module starts, not only
                    // inside a tool.
                    cts.Token.ThrowIfCancellationRequested();
                    ActiveModule = module;
                    ProgressMessage = $"Checking {module.Name}";
                    module.Stage = ToolStage.Checking;
                    _estimator?.Enter(PhaseKeys.Analyze(module.Id), DateTimeOffset.Now);
                    try
                    {
                        await AnalyzeCoreAsync(module, cts.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        module.RestoreStageFromAnalysis();
                        throw;
                    }
                }
                // Only a complete pass is measured. A stopped pass leaves _measureRun false, so
                // partial timings are never recorded.
                _measureRun = true;
                completed = true;
            }
            catch (OperationCanceledException)
            {
                _dialogs.Notify("Checking was stopped.", NoticeTone.Info);
            }
        }
        finally { End(); }
        return completed;
    }

    async Task AnalyzeCoreAsync(ModuleViewModel module, CancellationToken cancellationToken)
    {
        var analysis = await _session.AnalyzeAsync(module.Model, CreateProgress(), NoOptions, cancellationToken);
        module.ApplyAnalysis(analysis);
        if (analysis.BlockedReason is null) ToolChecked?.Invoke(this, module);

        if (module.Id == HealthCheckId)
        {
            ShowScore(analysis);
        }
        else if (module.Id == "memory-devices")
        {
            // The health check may already have run, or may run after this. Either way it reads
            // the latest memory and devices report when it is shown, so show it for that order.
            var health = Find(HealthCheckId)?.Analysis;
            if (health is not null) ShowScore(health);
        }

        if (module.Id == SnapshotId && analysis.BlockedReason is null)
        {
            // The machine summary and facts are replaced only by an unblocked snapshot, so a
            // blocked one keeps the last good facts.
            MachineSummary = analysis.Summary;
            MachineFacts.Clear();
            // The same classification the report uses, so what the window and the file say about a
            // drive, a display or the time zone can never come apart.
            foreach (var fact in TuneUpReport.MachineFacts(analysis.Findings))
                MachineFacts.Add(new FactViewModel(fact.Label, fact.Value));
        }

        // Recommendations are rebuilt from every module after each check. They hold the four most
        // severe warnings or problems, problems first.
        BuildRecommendations();
    }

    /// <summary>After a change, the only result that means anything is the machine's new state.</summary>
    async Task RecheckAfterRunAsync(ModuleViewModel module, CancellationToken cancellationToken)
    {
        try
        {
            ProgressMessage = $"Checking {module.Name} again";
            _estimator?.Enter(PhaseKeys.Analyze(module.Id), DateTimeOffset.Now);
            await AnalyzeCoreAsync(module, cancellationToken);
        }
        catch (Exception ex)
        {
            module.ClearPlan();
            // A stopped recheck is expected and is not logged. Any failure still clears the plan,
            // because the old plan no longer matches the machine.
            if (ex is not OperationCanceledException)
                _session.Logger.Warning($"Could not check {module.Name} again after the run.", module.Id, ex.Message);
        }
    }

    #endregion

    #region Running

    /// <summary>Asks whether to continue when Windows cannot make a restore point.</summary>
    Task<bool> ConfirmWithoutRestorePointAsync(string what) => _dialogs.ConfirmAsync(new DialogRequest
    {
        Title = "Windows cannot make a restore point",
        Paragraphs = ["A restore point is the safety net that puts Windows back if a change causes a problem. Right now Windows cannot make one on this computer.", RestorePointStatus],
        TickText = "I understand there is no restore point to go back to.",
        ConfirmText = what,
        Tone = DialogTone.Careful
    });

    public async Task ExecuteAsync(ModuleViewModel module)
    {
        if (IsBusy || module.Analysis is null) return;

        var selected = module.Changes.Where(c => c.IsSelected).ToList();
        if (selected.Count == 0)
        {
            _dialogs.Notify("Tick at least one item first.", NoticeTone.Warning);
            return;
        }

        // The careful question is asked first, so a person who says no is never asked for anything else.
        if (!await ConfirmCarefulAsync(module, selected)) return;
        // The Confirmed option is passed only to tools that supply their own tick wording, and
        // only when the question was actually asked for this selection.
        var options = module.Model is IHasCarefulTick && NeedsCarefulQuestion(module, selected)
            ? ModuleOptions.Confirmed
            : NoOptions;
        var preconditions = new ExecutePreconditions(OfferLargerPartition: true, ProceedWithoutRestorePoint: false);

        // The one warning a missing restore point gets, asked before the permission box so a person
        // who says no is asked nothing else.
        if (RestoreWarning && module.Model is IRequiresRestorePoint)
        {
            _dialogs.Notify($"Windows cannot make a restore point right now, so {module.Name} cannot run. Turn System Protection on and try again.", NoticeTone.Warning);
            return;
        }

        // Preparation happens after the refusals above, so it never runs for a run that is then
        // refused.
        if (module.Model is INeverUnattended && BeforeDriverInstall is { } prepare)
            await prepare(module);

        if (RestoreWarning)
        {
            if (!await ConfirmWithoutRestorePointAsync("Continue without a restore point")) return;
            preconditions = preconditions with { ProceedWithoutRestorePoint = true };
        }

        // Something else may have started while the questions were open.
        if (IsBusy) return;

        using var cts = new CancellationTokenSource();
        try
        {
            var steps = new List<(string Key, int Units)>();
            // The restore point phase is planned only when one will actually be made, so the
            // estimate does not include time for a step that will not happen.
            if (_session.WillCreateRestorePoint(preconditions)) steps.Add(Step("restore-point"));
            // The execute phase is weighted by the number of selected changes. For example, 6
            // ticked items cost six times the recorded per-item duration.
            steps.Add(Step(PhaseKeys.Execute(module.Id), module.SelectedCount));
            steps.Add(Step(PhaseKeys.Analyze(module.Id), 1));
            Begin(module, cts, $"Running {module.Name}", steps.ToArray());

            try
            {
                var outcome = await RunAndRecordAsync(module, preconditions, cts.Token, options: options);
                // Only a run that succeeded, was not blocked and was rechecked is measured.
                _measureRun = outcome.Result.Succeeded && !outcome.BlockedBySafety && module.Analysis is not null;
            }
            catch (OperationCanceledException)
            {
                module.StatusText = "Stopped before finishing.";
                module.RestoreStageFromAnalysis();
            }
        }
        finally { End(); RefreshDrive(); }
    }

    /// <summary>Returns false when the person said no and there is nothing to change.</summary>
    Task<bool> ConfirmCarefulAsync(ModuleViewModel module, IReadOnlyCollection<PlannedChangeViewModel> selected)
    {
        var changes = selected.Select(c => c.Model).ToList();
        var extraNotice = module.Model is IHasApplyNotice notice ? notice.ApplyNoticeFor(changes) : null;
        var question = SecondQuestion.Build(module.Name, module.RiskLevel, changes, extraNotice);
        if (question is null) return Task.FromResult(true);
        // The tool's wording, or the words of the change that made the question worth asking. A
        // long stock sentence on a question that was about one printer is noise somebody learns to
        // skip, and a skipped question is worse than none.
        var tickText = module.Model is IHasCarefulTick careful
            ? careful.TickTextFor(changes)
            : null;
        return _dialogs.ConfirmAsync(new DialogRequest
        {
            Title = $"Before running {module.Name}",
            Paragraphs = question.Paragraphs,
            TickText = tickText ?? "I understand what this will do and I want to continue.",
            ConfirmText = "Run it",
            Tone = DialogTone.Careful
        });
    }

    /// <summary>Whether asking is warranted at all for the selection as it stands.</summary>
    bool NeedsCarefulQuestion(ModuleViewModel module, IReadOnlyCollection<PlannedChangeViewModel> selected)
    {
        var changes = selected.Select(c => c.Model).ToList();
        var extraNotice = module.Model is IHasApplyNotice notice ? notice.ApplyNoticeFor(changes) : null;
        return SecondQuestion.Build(module.Name, module.RiskLevel, changes, extraNotice) is not null;
    }

    async Task<ExecuteOutcome> RunAndRecordAsync(ModuleViewModel module, ExecutePreconditions preconditions, CancellationToken cancellationToken, AnalysisResult? analysis = null, IReadOnlyDictionary<string, string>? options = null)
    {
        module.Stage = ToolStage.Applying;

        // The history lines are the changes the tool is given, not the current selection.
        var source = analysis ?? module.Analysis!;
        // The history lines are taken before the run, from the analysis actually passed in, which
        // a procedure may supply instead of the module's own analysis.
        var done = JobRunLines.From(source.Changes.Where(c => c.Selected));
        var outcome = await _session.ExecuteAsync(module.Model, source,
            preconditions, CreateProgress(), options ?? NoOptions, cancellationToken);

        // A restore point that was not made is not a measurement of how long making one takes.
        if (outcome.RestorePoint is not { IsSuccess: true }) _dontMeasure.Add("restore-point");

        module.LastUndoToken = outcome.Result.Undo;
        module.LastUndoFile = outcome.UndoFile;

        // Blocked before running (no restore point): the change never happened, so leave the
        // module's findings and changes exactly as they were instead of wiping them.
        if (outcome.BlockedBySafety)
        {
            if (outcome.RestorePoint is { } blocked) NoteRestorePointFailed(blocked.Message);
        }

        // Rechecking replaces the analysis with the machine's new state. When the run was blocked,
        // nothing changed, so the old findings and selection are kept and only the stage is
        // restored.
        if (!outcome.BlockedBySafety) await RecheckAfterRunAsync(module, cancellationToken);
        else module.RestoreStageFromAnalysis();
        // The restore point message is passed on only when Windows reports restore points as not
        // supported, so the run result can say why none was made.
        module.ShowLastRun(outcome.Result, outcome.RestorePoint is { Outcome: RestorePointOutcome.NotSupported } ? outcome.RestorePoint.Message : null);
        // A blocked run made no change, so it gets no history entry and LastRunHistoryId keeps
        // pointing at the previous run.
        if (!outcome.BlockedBySafety) module.LastRunHistoryId = RecordRun(module, outcome.Result, outcome.UndoFile, done);
        if (outcome.RestorePoint is { IsSuccess: true }) _ = RefreshRestorePointAsync();
        return outcome;
    }

    public async Task ExecuteManyAsync(IReadOnlyList<ModuleViewModel> modules, DialogRequest preview, string restorePointDescription)
    {
        if (IsBusy) return;

        var runnable = modules.Where(m => m.Analysis is not null && m.SelectedCount > 0).ToList();
        if (runnable.Count == 0)
        {
            _dialogs.Notify("Tick at least one item first.", NoticeTone.Warning);
            return;
        }

        if (!await _dialogs.ConfirmAsync(preview)) return;

        // Each tool's own second question, asked before anything runs so a person who says no is
        // asked only the once.
        foreach (var module in runnable)
        {
            if (!await ConfirmCarefulAsync(module, module.Changes.Where(c => c.IsSelected).ToList())) return;
        }

        var preconditions = new ExecutePreconditions(OfferLargerPartition: true, ProceedWithoutRestorePoint: false, RestorePointDescription: restorePointDescription);
        if (RestoreWarning)
        {
            if (!await ConfirmWithoutRestorePointAsync("Continue without a restore point")) return;
            preconditions = preconditions with { ProceedWithoutRestorePoint = true };
        }
        // Something else may have started while the questions were open.
        if (IsBusy) return;

        using var cts = new CancellationTokenSource();
        var steps = new List<(string Key, int Units)>();
        if (_session.WillCreateRestorePoint(preconditions)) steps.Add(Step("restore-point"));
        foreach (var module in runnable)
        {
            steps.Add(Step(PhaseKeys.Execute(module.Id), module.SelectedCount));
            steps.Add(Step(PhaseKeys.Analyze(module.Id), 1));
        }
        // runnable is known to be non-empty here, because an empty list returned early above.
        Begin(runnable[0], cts, $"Running {runnable[0].Name}", steps.ToArray());
        var freed = 0L;
        var failed = 0;
        var blocked = false;
        var stopped = false;
        var measure = true;

        try
        {
            foreach (var module in runnable)
            {
                cts.Token.ThrowIfCancellationRequested();
                ActiveModule = module;
                ProgressMessage = $"Running {module.Name}";
                try
                {
                    var outcome = await RunAndRecordAsync(module, preconditions, cts.Token,
                        options: module.Model is IHasCarefulTick && NeedsCarefulQuestion(module, module.Changes.Where(c => c.IsSelected).ToList())
                            ? ModuleOptions.Confirmed
                            : NoOptions);
                    // A safety block stops the batch before later tools run, because they would be
                    // blocked for the same reason.
                    if (outcome.BlockedBySafety) { blocked = true; break; }

                    freed += outcome.Result.BytesReclaimed;
                    if (!outcome.Result.Succeeded) failed++;
                    // A single failure or a missing recheck means the whole batch is not measured.
                    measure &= outcome.Result.Succeeded && module.Analysis is not null;
                    // A tool that noticed the stop by itself returns a cancelled result instead of
                    // throwing, and that is treated the same as a stop.
                    if (outcome.Result.WasCancelled) { stopped = true; break; }
                }
                catch (OperationCanceledException)
                {
                    module.StatusText = "Stopped before finishing.";
                    module.RestoreStageFromAnalysis();
                    throw;
                }
            }
            _measureRun = measure && !blocked && !stopped;
        }
        catch (OperationCanceledException)
        {
            // What already changed stays changed, and each tool that ran recorded its own history.
            stopped = true;
        }
        finally
        {
            End();
            RefreshDrive();
        }

        // The notices are shown after End, so the progress UI is already reset when the message
        // appears.
        if (blocked)
        {
            _dialogs.Notify("Nothing was changed because Windows could not make a restore point first.", NoticeTone.Warning);
            return;
        }
        if (stopped)
        {
            // Even when stopped, the space already cleared is reported, because those changes stay
            // made.
            _dialogs.Notify(freed > 0 ? $"Stopped part way. {ByteSize.Format(freed)} was cleared." : "Stopped before finishing.", NoticeTone.Info);
            return;
        }
        // Failure takes precedence over freed space. A batch that freed bytes but had a failure
        // still gets the warning tone.
        _dialogs.Notify(failed > 0 ? "Finished, but part of it did not work. Each tool's page says what happened." : freed > 0 ? $"Cleared {ByteSize.Format(freed)}." : "Finished.", failed > 0 ? NoticeTone.Warning : NoticeTone.Good);
    }

    string RecordRun(ModuleViewModel module, ExecutionResult result, string? undoFile, IReadOnlyList<string> done)
    {
        var id = RunHistory.NewId();
        AppendHistory(new HistoryEntry
        {
            Id = id,
            When = DateTimeOffset.Now,
            Kind = HistoryKind.Run,
            ModuleId = module.Id,
            Title = module.Name,
            Summary = result.Summary,
            Succeeded = result.Succeeded,
            BytesReclaimed = result.BytesReclaimed,
            UndoFile = result.Undo is null ? null : undoFile,
            Reversible = result.Undo is not null
        }, done);
        LoadHistoryAsync();
        return id;
    }

    #endregion

    #region Undo

    public async Task UndoAsync(ModuleViewModel module)
    {
        if (IsBusy || module.LastUndoToken is null) return;

        if (!await _dialogs.ConfirmAsync(new DialogRequest
        {
            Title = $"Undo {module.Name}?",
            Paragraphs = [$"Puts back what {module.Name} changed a moment ago."],
            ConfirmText = "Undo"
        })) return;
        // Something else may have started while the question was open.
        if (IsBusy) return;

        await UndoCoreAsync(module, module.LastUndoToken, module.LastRunHistoryId);
    }

    public async Task UndoFromHistoryAsync(HistoryItemViewModel item)
    {
        // Both the item's own flag and the presence of an undo file are required. A run recorded
        // without an undo has nothing to load.
        if (IsBusy || !item.CanUndo || item.Entry.UndoFile is null) return;
        var module = Find(item.Entry.ModuleId);
        if (module is null) return;

        // The token is read from the run's undo file. An unreadable file stops the undo before the
        // confirmation dialog is shown.
        var token = _session.LoadUndoToken(item.Entry.UndoFile);
        if (token is null)
        {
            _dialogs.Notify("The undo information for that run could not be read, so nothing was changed.", NoticeTone.Warning);
            return;
        }

        if (!await _dialogs.ConfirmAsync(new DialogRequest
        {
            Title = $"Undo {module.Name}?",
            Paragraphs = [$"Puts back what {module.Name} changed {Spoken(item.Entry.When)}."],
            ConfirmText = "Undo"
        })) return;
        // Something else may have started while the question was open.
        if (IsBusy) return;

        await UndoCoreAsync(module, token, item.Entry.Id);
    }

    async Task UndoCoreAsync(ModuleViewModel module, UndoToken token, string runId)
    {
        using var cts = new CancellationTokenSource();
        try
        {
            Begin(module, cts, $"Undoing {module.Name}",
                Step(PhaseKeys.Undo(module.Id), 1), Step(PhaseKeys.Analyze(module.Id), 1));
            _estimator?.Enter(PhaseKeys.Undo(module.Id), DateTimeOffset.Now);
            module.Stage = ToolStage.Applying;

            try
            {
                var result = await _session.UndoAsync(module.Model, token,
                    ToolProgress.Staged(CreateProgress(), ProgressStage.Undoing), cts.Token);

                // The in-memory undo token is cleared only when this undo reverses the module's
                // latest run, either the same token object or the same history id. Undoing an
                // older run from History leaves the undo for the latest run in place.
                if (result.Succeeded && (ReferenceEquals(token, module.LastUndoToken) || module.LastRunHistoryId == runId))
                    module.LastUndoToken = null;

                // The recheck comes before the result and the history entry, so both describe the
                // machine after the undo.
                await RecheckAfterRunAsync(module, cts.Token);
                module.ShowLastRun(result);
                _measureRun = result.Succeeded && module.Analysis is not null;
                AppendHistory(new HistoryEntry
                {
                    Id = RunHistory.NewId(),
                    When = DateTimeOffset.Now,
                    Kind = HistoryKind.Undo,
                    ModuleId = module.Id,
                    Title = module.Name,
                    Summary = result.Summary,
                    Succeeded = result.Succeeded,
                    UndoesId = runId
                });
                await LoadHistoryAsync();
                _dialogs.Notify(result.Summary, result.Succeeded ? NoticeTone.Good : NoticeTone.Warning);
            }
            catch (OperationCanceledException)
            {
                // The plan is cleared because a half-finished undo leaves the old plan describing
                // a state the machine may no longer be in.
                module.ClearPlan();
                // The result is marked as cancelled so the module shows it as stopped rather than
                // as failed outright.
                module.ShowLastRun(new ExecutionResult { ModuleId = module.Id, Succeeded = false, Summary = "Undo was stopped part way. Check again to see where things stand.", WasCancelled = true });
                // A stopped undo is still recorded against the run it undoes, so History shows the
                // attempt.
                RecordFailedUndo(module, runId, "Undo was stopped part way.");
            }
            catch (Exception ex)
            {
                module.ClearPlan();
                module.ShowLastRun(ExecutionResult.Blocked(module.Id, $"The undo did not finish: {ex.Message} Check again to see where things stand."));
                RecordFailedUndo(module, runId, $"The undo did not finish: {ex.Message}");
                _dialogs.Notify($"The undo of {module.Name} did not finish. The details are in the log.", NoticeTone.Warning);
            }
        }
        finally { End(); }
    }

    void RecordFailedUndo(ModuleViewModel module, string runId, string summary)
    {
        AppendHistory(new HistoryEntry
        {
            Id = RunHistory.NewId(),
            When = DateTimeOffset.Now,
            Kind = HistoryKind.Undo,
            ModuleId = module.Id,
            Title = module.Name,
            Summary = summary,
            Succeeded = false,
            UndoesId = runId
        });
        LoadHistoryAsync();
    }

    void NoteRestorePointFailed(string message)
    {
        RestoreWarning = true;
        // From this point RestoreWarning is set, so tools that need a restore point refuse and
        // every other run asks first.
        RestorePointStatus = "Windows could not make a restore point just now. " + message + " Brightfix will ask before each change.";
        // Windows itself can refuse this too, after it said it would take it.
        SetSafetyNet(SafetyNetState.FailedRecently);
    }

    #endregion

    #region Restore point (the standing safety net, not the recovery tool)

    // What the safety net looks like now: whether restore points can be made, and when the
    // newest one was made.
    public string SafetyNetText => SafetyNet.Text(_safetyNetState, _latestRestorePoint, DateTimeOffset.Now);
    public bool SafetyNetWarning => SafetyNet.IsWarning(_safetyNetState);
    public string SafetyNetTone => SafetyNetWarning ? "Warning" : "Good";

    void SetSafetyNet(SafetyNetState state)
    {
        _safetyNetState = state;
        RaiseSafetyNet();
    }

    void RaiseSafetyNet()
    {
        OnPropertyChanged(nameof(SafetyNetText));
        OnPropertyChanged(nameof(SafetyNetWarning));
        OnPropertyChanged(nameof(SafetyNetTone));
    }

    /// <summary>Reads when the newest restore point was made. The read can block for a while on
    /// a sluggish PC, so it happens on a worker thread.</summary>
    public async Task RefreshRestorePointAsync()
    {
        // The read runs on a worker thread. The result is applied on the UI thread, because the
        // safety net properties are bound.
        var latest = await Task.Run(() => _session.RestorePoints.GetLatestRestorePoint());
        // A restore point reported with year 1 is treated as no date at all, so a default DateTime
        // is never shown as a real time.
        DateTimeOffset? when = latest is { } w && w.Item2.Year > 1 ? new DateTimeOffset(w.Item2) : null;

        void Commit()
        {
            _latestRestorePoint = when;
            RaiseSafetyNet();
        }

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess()) dispatcher.Invoke(Commit);
        else Commit();
    }

    #endregion

    #region History

    /// <summary>Re-reads the history and rebuilds the lists. Returns whether anything changed.</summary>
    public async Task<bool> LoadHistoryAsync()
    {
        // Each read takes a new ticket. A read that finishes after a newer one has started is
        // thrown away, so an older snapshot can never overwrite a newer one, whatever order the
        // worker threads finish in.
        var ticket = ++_historyTicket;
        var (entries, built) = await Task.Run(() =>
        {
            // Only the newest 200 entries are read. Loading and building happen on a worker
            // thread, and only the finished list is applied on the UI thread.
            var loaded = _history.Load(200);
            return (Entries: loaded, Items: HistoryView.Build(loaded));
        });

        // A newer read has started, or nothing changed since the last one shown: entries are only
        // ever appended, so the count and the newest id say whether the list moved.
        if (ticket != _historyTicket) return false;
        // The day is part of the signature so the list is rebuilt after midnight even when no run
        // was added. Without it, "today at" and "yesterday at" would keep showing the wording of
        // the day the list was first built.
        var signature = (entries.Count, entries.Count > 0 ? entries[0].Id : null, DateTime.Today);
        if (_historyShown == signature) return false;
        _historyShown = signature;

        var items = built.Select(i => new HistoryItemViewModel(i, UndoFromHistoryCommand, OpenHistoryReportCommand)).ToList();

        void Commit()
        {
            History.Clear();
            foreach (var item in items) History.Add(item);

            RecentHistory.Clear();
            // Entry 0 is treated as the newest, so the first three items are the three most recent
            // runs.
            foreach (var item in items.Take(3)) RecentHistory.Add(item);

            // The first tune-up entry in the list is taken as the last tune-up.
            var lastTuneUp = items.FirstOrDefault(i => i.Entry.Kind == HistoryKind.TuneUp);
            LastTuneUpText = lastTuneUp is null
                ? "Not run on this computer yet."
                : $"Last run {Spoken(lastTuneUp.Entry.When)}: {lastTuneUp.Entry.Summary}";
            OnPropertyChanged(nameof(HasHistory));
        }

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess()) dispatcher.Invoke(Commit);
        else Commit();
        return true;
    }

    (int Count, string? Id, DateTime Day)? _historyShown;

    int _historyTicket;

    public bool HasHistory => History.Count > 0;

    /// <summary>A moment in a sentence: "today at ..." and "yesterday at ..." as they are, anything
    /// older with "on" in front.</summary>
    static string Spoken(DateTimeOffset when)
    {
        var text = Words.When(when, DateTimeOffset.Now, null);
        // The check matches exact case, ordinal, against the wording Words.When produces for
        // recent times.
        if (!text.StartsWith("Today", StringComparison.Ordinal) && !text.StartsWith("Yesterday", StringComparison.Ordinal))
            return "on " + text;
        // Only the first character is lowercased, so "Today at ..." reads "today at ..." in the
        // middle of a sentence.
        return char.ToLowerInvariant(text[0]) + text.Substring(1);
    }

    #endregion

    #region Tune-up

    public TuneUpState TuneState
    {
        get => _tuneState;
        private set
        {
            if (!SetProperty(ref _tuneState, value)) return;
            OnPropertyChanged(nameof(IsTuneIdle));
            OnPropertyChanged(nameof(IsTuneWorking));
            OnPropertyChanged(nameof(IsTuneDone));
        }
    }
    TuneUpState _tuneState = TuneUpState.Idle;
    public bool IsTuneIdle => TuneState == TuneUpState.Idle;
    public bool IsTuneWorking => TuneState is TuneUpState.Asking or TuneUpState.Running;
    public bool IsTuneDone => TuneState == TuneUpState.Done;

    public string TuneResultText
    {
        get => _tuneResultText;
        private set => SetProperty(ref _tuneResultText, value);
    }
    string _tuneResultText = string.Empty;

    public string TuneResultTone
    {
        get => _tuneResultTone;
        private set => SetProperty(ref _tuneResultTone, value);
    }
    string _tuneResultTone = "Good";

    public string LastTuneUpText
    {
        get => _lastTuneUpText;
        private set => SetProperty(ref _lastTuneUpText, value);
    }
    string _lastTuneUpText = string.Empty;

    string? _lastReportPath;
    public string? LastReportPath
    {
        get => _lastReportPath;
        private set
        {
            if (!SetProperty(ref _lastReportPath, value)) return;
            OnPropertyChanged(nameof(HasReport));
            OpenReportCommand.RaiseCanExecuteChanged();
        }
    }

    public bool HasReport => LastReportPath is not null;

    void OpenReport(string? path)
    {
        if (!string.IsNullOrWhiteSpace(path)) _dialogs.OpenFile(path);
    }

    public Task RunTuneUpAsync() => RunPlannedAsync(autopilot: false);

    /// <summary>For the scheduled task: the same order, same steps and same consent as running it
    /// at this desk, reached through one path rather than re-implemented.</summary>
    public Task<AutopilotRunResult> RunAutopilotNowAsync() => RunPlannedAsync(autopilot: true);

    /// <summary>Whether the last planned run was the scheduled one.</summary>
    public bool LastRunWasAutopilot { get; private set; }

    /// <summary>Runs a procedure's work with the usual progress, stopping and drive refresh around
    /// it. Returns null when something else is already running.</summary>
    public async Task<T?> RunProcedureWorkAsync<T>(string message, IEnumerable<string> phaseKeys, Func<IProcedureHost, CancellationToken, Task<T>> work) where T : class
    {
        if (IsBusy) return null;
        using var cts = new CancellationTokenSource();
        // Duplicate keys are removed, ignoring case, because _phaseUnits is keyed
        // case-insensitively and the estimator should not plan the same phase twice.
        Begin(null, cts, message, [.. phaseKeys.Distinct(StringComparer.OrdinalIgnoreCase).Select(k => Step(k, 1))]);
        try
        {
            // The work runs between Begin and End. End always runs, even if the work throws, so
            // IsBusy cannot stay set.
            return await work(new ProcedureHost(this), cts.Token);
        }
        finally { End(); RefreshDrive(); }
    }

    public void RecordProcedureRun(HistoryEntry entry, IReadOnlyList<string>? lines = null)
    {
        AppendHistory(entry, lines);
        LoadHistoryAsync();
    }

    public bool WillCreateRestorePoint =>
        _session.WillCreateRestorePoint(new ExecutePreconditions(OfferLargerPartition: true, ProceedWithoutRestorePoint: false));

    #endregion

    void RefreshAllCommands()
    {
        CancelCommand.RaiseCanExecuteChanged();
        RunTuneUpCommand.RaiseCanExecuteChanged();
        UndoFromHistoryCommand.RaiseCanExecuteChanged();
        foreach (var module in Modules) module.RefreshCommands();
    }

    void OnLogEntry(object? sender, LogEntry entry)
    {
        // Diagnostic lines stay in the file for problem reports but do not belong in the visible log.
        if (entry.Level == Core.Logging.LogLevel.Debug) return;

        // The logger can be written from any thread. Entries are queued under the lock and one
        // drain is posted to the UI thread for each batch.
        var dispatcher = Application.Current?.Dispatcher;
        // With no running application there is no UI thread to drain to, so the entry is dropped
        // from the visible log.
        if (dispatcher is null) return;
        lock (_pendingLog)
        {
            _pendingLog.Enqueue(entry);
            // Only the first entry of a batch posts a drain. Later entries join the queue until
            // FlushLog clears the flag under the same lock, so each batch gets exactly one
            // BeginInvoke.
            if (_logFlushQueued) return;
            _logFlushQueued = true;
        }
        // Background priority lets input and rendering go ahead of log drawing. Entries are still
        // drained in the order they were queued.
        dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(FlushLog));
    }

    void FlushLog()
    {
        LogEntry[] batch;
        lock (_pendingLog)
        {
            // The queue is copied and emptied under the lock so producers are blocked only
            // briefly. The UI collection is then filled outside the lock.
            batch = [.. _pendingLog];
            _pendingLog.Clear();
            _logFlushQueued = false;
        }
        // Only the most recent lines are kept; the oldest go first.
        foreach (var entry in batch.TakeLast(LogCapacity))
            LogLines.Add(new LogLineViewModel(entry));
        while (LogLines.Count > LogCapacity) LogLines.RemoveAt(0);
    }

    /// <summary>
    /// The same empty options are shared by every call and compared ignoring case. Nothing here
    /// adds to them.
    /// </summary>
    static readonly IReadOnlyDictionary<string, string> NoOptions =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>The engine on a worker thread, with its progress and its questions marshalled
    /// back to the UI thread where the page and the fixed boxes live.</summary>
    sealed class ProcedureHost(Workbench owner) : IProcedureHost
    {
        /// <summary>Checks another tool. When the module has a row of its own, this goes through the
        /// same path a check from that module's page does; otherwise it runs directly.</summary>
        public async Task<AnalysisResult> AnalyzeAsync(IToolModule module, CancellationToken cancellationToken)
        {
            // A module with no row on the page is checked directly, without changing the page's
            // progress state or its row stages.
            if (owner.Find(module.Id) is not { } row)
                return await owner._session.AnalyzeAsync(module, owner.CreateProgress(), NoOptions, cancellationToken);
            owner.ActiveModule = row;
            owner.ProgressMessage = $"Checking {row.Name}";
            owner._estimator?.Enter(PhaseKeys.Analyze(row.Id), DateTimeOffset.Now);
            row.Stage = ToolStage.Checking;
            try { await owner.AnalyzeCoreAsync(row, cancellationToken); }
            catch (OperationCanceledException) { row.RestoreStageFromAnalysis(); throw; }
            // If the check did not produce an analysis, a blocked result is returned, so callers
            // never get null.
            return row.Analysis ?? new AnalysisResult { ModuleId = module.Id, Summary = "This check could not be completed.", BlockedReason = "This check could not be completed." };
        }

        public async Task<ExecuteOutcome> ExecuteAsync(IToolModule module, AnalysisResult analysis,
            ExecutePreconditions preconditions, CancellationToken cancellationToken)
        {
            var row = owner.Find(module.Id);
            if (row is null)
                return await owner._session.ExecuteAsync(module, analysis, preconditions,
                owner.CreateProgress(), NoOptions, cancellationToken);

            owner.ActiveModule = row;
            owner.ProgressMessage = $"Running {row.Name}";
            owner._estimator?.Enter(PhaseKeys.Execute(row.Id), DateTimeOffset.Now);
            // Going through RunAndRecordAsync gives a procedure's runs the same recheck, undo
            // token and history entry as a run started from the module's page.
            return await owner.RunAndRecordAsync(row, preconditions, cancellationToken, analysis);
        }

        public void Log(string message, bool isWarning = false)
        {
            if (isWarning) owner._session.Logger.Warning(message, "procedure");
            else owner._session.Logger.Info(message, "procedure");
        }
    }
}
