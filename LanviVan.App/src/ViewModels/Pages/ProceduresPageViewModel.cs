/*
 * Drives the Procedures page through one stage at a time: List, Edit, Checking, Preview, Consent,
 * Running and Done, with the Stage setter announcing every stage-derived flag and refreshing
 * command enablement. The list and editor work directly on a ProcedureStore, while Checking asks a
 * ProcedureRunner, through the workbench, for a ProcedurePlan that is kept in _plan. The Preview
 * ticks, the Consent screen and StartAsync all read that same plan, so the order is always check,
 * preview, consent, then start. A finished run builds a report, saves it as HTML where possible,
 * and records the run in history. ShowList is the common exit: it drops the editor and the plan
 * and reloads the saved procedures.
 */
using System.Collections.ObjectModel;
using System.Linq;
using LanviVan.App.Services;
using LanviVan.App.ViewModels.Procedures;
using LanviVan.Core;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Licensing;
using LanviVan.Core.Navigation;
using LanviVan.Core.Platform;
using LanviVan.Core.Procedures;
using LanviVan.Core.Progress;
using LanviVan.Core.Reporting;

namespace LanviVan.App.ViewModels.Pages;

/// <summary>
/// The Procedures screen. A saved list of named sequences of existing tools,
/// with an editor for the saved ones.
///
/// Running a procedure is the same four steps every tool uses: scan, show
/// exactly what will change, get consent, then run in order. The plan is
/// ticked before anything can change, the restore point is offered before the
/// first change, and the run stops between steps if asked to.
/// </summary>
public sealed class ProceduresPageViewModel : PageViewModel
{
    private readonly Workbench _workbench;
    private readonly IDialogService _dialogs;
    private readonly MainViewModel _shell;
    private readonly ProcedureStore _store;
    /// <summary>
    /// Set only by ShowPreview and cleared by ShowList. Continue, ShowConsent, RefreshStart and
    /// StartAsync all depend on it being the plan the technician is looking at.
    /// </summary>
    private ProcedurePlan? _plan;
    /// <summary>
    /// Null hides the open-report action. It is cleared before each save attempt, so a failed save
    /// never points at an earlier run's report.
    /// </summary>
    private string? _reportPath;

    public ProceduresPageViewModel(Workbench workbench, IDialogService dialogs, MainViewModel shell)
    {
        _workbench = workbench;
        _dialogs = dialogs;
        _shell = shell;
        // One store instance serves loading, saving, deleting and naming copies for the life of
        // this page.
        _store = new ProcedureStore(null, workbench.Session.Logger, true);
        License = shell.License;

        // Back is disabled while checking or running, so the page cannot be left with work in
        // flight. Stop is the way out of those stages.
        BackCommand = new RelayCommand(_ => Back(), _ => Stage is not ProceduresStage.Checking && Stage is not ProceduresStage.Running);
        NewCommand = new RelayCommand(_ => OpenEditor(NewProcedure(), isNew: true), _ => !workbench.IsBusy && CanUseProcedures);
        SaveCommand = new RelayCommand(_ => Save());
        CancelEditCommand = new RelayCommand(_ => ShowList());

        // A plan with nothing ticked still allows Continue, which leads to a look-only run.
        ContinueCommand = new RelayCommand(_ => ShowConsent(), _ => _plan is not null);
        BackToPreviewCommand = new RelayCommand(_ => Stage = ProceduresStage.Preview);

        StartCommand = new AsyncRelayCommand(_ => StartAsync(), _ => CanStart);
        // The `is` pattern binds before &&, so this reads as (Checking or Running) and not already
        // stopping.
        StopCommand = new RelayCommand(_ => Stop(), _ => Stage is ProceduresStage.Checking or ProceduresStage.Running && !IsStopping);
        OpenReportCommand = new RelayCommand(_ => { if (_reportPath is not null) dialogs.OpenFile(_reportPath); }, _ => _reportPath is not null);
        FinishCommand = new RelayCommand(_ => ShowList());
        SeeHistoryCommand = new RelayCommand(_ => shell.Navigate("history"));

        // Enablement of the list rows and of Start depends on the workbench being idle, so every
        // busy change re-queries the commands.
        workbench.BusyChanged += (_, _) => RefreshCommands();
        // The license can change while the page is open. The lock flags and every command guarded
        // by CanUseProcedures are re-announced when it does.
        License.AccessChanged += (_, _) => { OnPropertyChanged(nameof(CanUseProcedures)); OnPropertyChanged(nameof(IsLocked)); RefreshCommands(); };
        LoadList();
    }

    /// <summary>
    /// The page is created on the first execution and captured by the closure, so later executions
    /// reuse it. A half-finished preview or consent is still there when the page is opened again.
    /// </summary>
    public static RelayCommand OpenCommand(Workbench workbench, IDialogService dialogs, MainViewModel shell)
    {
        ProceduresPageViewModel? page = null;
        return new RelayCommand(_ => shell.ShowPage(page ??= new ProceduresPageViewModel(workbench, dialogs, shell)));
    }

    // -- License -------------------------------------------------------------

    public LicenseViewModel License { get; }

    public bool CanUseProcedures => License.Allows(Feature.Procedures);

    public bool IsLocked => !CanUseProcedures;

    public override string NavId => "technician";

    /// <summary>
    /// The active module is ignored: the page reports work only while a check or a run is in
    /// progress.
    /// </summary>
    public override bool ShowsWork(ModuleViewModel? active) => IsChecking || IsRunning;

    public Workbench Workbench => _workbench;

    public ObservableCollection<ProcedureListItemViewModel> Procedures { get; } = [];

    /// <summary>
    /// Each property that reads Stage must be named in the list below, or bound views will not
    /// update when the stage changes. SetProperty returns false for an unchanged value, so setting
    /// the same stage raises nothing.
    /// </summary>
    public ProceduresStage Stage
    {
        get;
        private set
        {
            if (!SetProperty(ref field, value)) return;
            foreach (var name in new[] { nameof(IsList), nameof(IsEdit), nameof(IsChecking), nameof(IsPreview), nameof(IsConsent), nameof(IsRunning), nameof(IsDone), nameof(IsWorking), nameof(ShowRunSteps), nameof(BackText), nameof(PageTitle) })
                OnPropertyChanged(name);
            RefreshCommands();
        }
    } = ProceduresStage.List;

    public bool IsList => Stage == ProceduresStage.List;
    public bool IsEdit => Stage == ProceduresStage.Edit;
    public bool IsChecking => Stage == ProceduresStage.Checking;
    public bool IsPreview => Stage == ProceduresStage.Preview;
    public bool IsConsent => Stage == ProceduresStage.Consent;
    public bool IsRunning => Stage == ProceduresStage.Running;
    public bool IsDone => Stage == ProceduresStage.Done;
    public bool IsWorking => IsChecking || IsRunning;
    public bool ShowRunSteps => IsRunning || IsDone;

    /// <summary>
    /// Gives the title a name during Checking, before any plan exists.
    /// </summary>
    private string CheckingName { get; set; } = string.Empty;

    /// <summary>
    /// Stages past Edit use the plan's procedure name once there is one, otherwise the name of the
    /// procedure being checked.
    /// </summary>
    public string PageTitle => Stage switch
    {
        ProceduresStage.List => "Procedures",
        ProceduresStage.Edit => Editor?.Title ?? "Edit procedure",
        _ => _plan?.Procedure.Name ?? CheckingName,
    };

    public string BackText => Stage switch
    {
        ProceduresStage.List => AppSections.TitleOf("technician"),
        ProceduresStage.Consent => "Back to the preview",
        _ => "Procedures",
    };

    public RelayCommand BackCommand { get; }

    public override System.Windows.Input.ICommand? BackKeyCommand => BackCommand;

    /// <summary>
    /// Consent steps back to Preview and keeps the plan and its ticks. Edit, Preview and Done
    /// return to the list, which discards the editor and the plan.
    /// </summary>
    private void Back()
    {
        switch (Stage)
        {
            case ProceduresStage.List:
                _shell.Navigate("technician");
                break;
            case ProceduresStage.Consent:
                Stage = ProceduresStage.Preview;
                break;
            default:
                ShowList();
                break;
        }
    }

    public override void OnShown()
    {
        // The list is reloaded only on the list stage, so coming back to the page mid-flow keeps
        // the preview or consent in hand.
        if (IsList) LoadList();
    }

    /// <summary>
    /// The per-row Run and Copy predicates read IsBusy, IsList and the license, so they are
    /// refreshed here as well. Edit and Delete depend only on IsBuiltIn, which does not change.
    /// </summary>
    private void RefreshCommands()
    {
        BackCommand.RaiseCanExecuteChanged();
        NewCommand.RaiseCanExecuteChanged();
        ContinueCommand.RaiseCanExecuteChanged();
        StartCommand.RaiseCanExecuteChanged();
        StopCommand.RaiseCanExecuteChanged();
        OpenReportCommand.RaiseCanExecuteChanged();
        foreach (var procedure in Procedures)
        {
            procedure.RunCommand.RaiseCanExecuteChanged();
            procedure.CopyCommand.RaiseCanExecuteChanged();
        }
    }

    // -- List ----------------------------------------------------------------

    public RelayCommand NewCommand { get; }

    /// <summary>
    /// The editor and plan are cleared and the rows rebuilt before Stage changes, so the
    /// RefreshCommands triggered by the stage change reaches the new rows.
    /// </summary>
    private void ShowList()
    {
        Editor = null;
        _plan = null;
        LoadList();
        Stage = ProceduresStage.List;
    }

    private void LoadList()
    {
        // Case-insensitive, so a step naming "Health-Check" still matches a module whose id is
        // "health-check".
        var modules = _workbench.Modules.Select(static m => m.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        Procedures.Clear();
        foreach (var procedure in _store.LoadAll())
        {
            // Each row's four commands close over their own procedure.
            var current = procedure;
            Procedures.Add(new ProcedureListItemViewModel(
                current,
                modules,
                new RelayCommand(_ => _ = CheckAsync(current), _ => !_workbench.IsBusy && IsList && CanUseProcedures),
                new RelayCommand(_ => Copy(current), _ => CanUseProcedures),
                new RelayCommand(_ => OpenEditor(current, isNew: false), _ => !current.IsBuiltIn),
                new RelayCommand(_ => _ = DeleteAsync(current), _ => !current.IsBuiltIn)));
        }
    }

    private void Copy(Procedure source)
    {
        // CopyOf is given every saved name so it can choose one for the copy. The copy opens as
        // new, so saving it adds a procedure rather than changing the source.
        var copy = ProcedureStore.CopyOf(source, _store.LoadAll().Select(static p => p.Name));
        OpenEditor(copy, isNew: true);
    }

    /// <summary>
    /// Deletion happens only after confirmation. A ProcedureException becomes a warning notice, and
    /// the list is reloaded in either case.
    /// </summary>
    private async Task DeleteAsync(Procedure procedure)
    {
        var decided = await _dialogs.ConfirmAsync(new DialogRequest
        {
            Title = $"Delete {procedure.Name}?",
            Paragraphs = ["This removes the saved procedure. It does not change anything on this computer, and History keeps its past runs."],
            ConfirmText = "Delete"
        });
        if (!decided) return;

        try
        {
            _store.Delete(procedure.Id);
            _dialogs.Notify($"Deleted {procedure.Name}.", NoticeTone.Good);
        }
        catch (ProcedureException ex)
        {
            _dialogs.Notify(ex.Message, NoticeTone.Warning);
        }
        LoadList();
    }

    // -- Edit ----------------------------------------------------------------

    public ProcedureEditorViewModel? Editor
    {
        get;
        private set => SetProperty(ref field, value);
    }

    public RelayCommand SaveCommand { get; }
    public RelayCommand CancelEditCommand { get; }

    /// <summary>
    /// Each new procedure gets a fresh id from the store and starts with no steps.
    /// </summary>
    private static Procedure NewProcedure() => new()
    {
        Id = ProcedureStore.NewId(),
        Name = "My procedure",
        Steps = [],
    };

    private void OpenEditor(Procedure procedure, bool isNew)
    {
        // Module choices are rebuilt from the workbench each time the editor opens, so it offers
        // the modules present now.
        var modules = _workbench.Modules
            .Select(static m => new ModuleChoiceViewModel(m.Id, m.DisplayName, m.RiskText))
            .ToList();
        Editor = new ProcedureEditorViewModel(procedure, isNew, modules);
        Stage = ProceduresStage.Edit;
        // Raised again because the title also depends on Editor, which a stage that did not change
        // would not announce.
        OnPropertyChanged(nameof(PageTitle));
    }

    /// <summary>
    /// On a ProcedureException the editor stays open and shows the message, so the technician's
    /// edits are kept. Only a successful save returns to the list.
    /// </summary>
    private void Save()
    {
        if (Editor is null) return;
        try
        {
            var saved = _store.Save(Editor.ToProcedure());
            _dialogs.Notify($"Saved {saved.Name}.", NoticeTone.Good);
            ShowList();
        }
        catch (ProcedureException ex)
        {
            Editor.ErrorText = ex.Message;
        }
    }

    // -- Preview -------------------------------------------------------------

    public string PlanSummaryText { get => _planSummaryText; private set => SetProperty(ref _planSummaryText, value); } private string _planSummaryText = string.Empty;
    public string CheckingText { get => _checkingText; private set => SetProperty(ref _checkingText, value); } private string _checkingText = string.Empty;

    public ObservableCollection<PlanStepViewModel> PlanSteps { get; } = [];

    public RelayCommand ContinueCommand { get; }

    private async Task CheckAsync(Procedure procedure)
    {
        // Repeats the row command's guards because the license or the busy state may have changed
        // since the command was enabled.
        if (!CanUseProcedures)
        {
            _dialogs.Notify(License.LockedNote, NoticeTone.Info);
            return;
        }

        if (_workbench.IsBusy)
        {
            _dialogs.Notify("Something else is running. Try again when it has finished.", NoticeTone.Info);
            return;
        }

        CheckingName = procedure.Name;
        CheckingText = $"Checking {procedure.Name}. Only looking, nothing is being changed.";
        // Cleared so a stop from an earlier check or run does not leave Stop disabled.
        IsStopping = false;
        PlanSteps.Clear();
        Stage = ProceduresStage.Checking;

        // One analyze phase per step plus a final health-check. For example, a procedure with
        // three steps gives four phases.
        var phases = procedure.Steps.Select(static s => PhaseKeys.Analyze(s.ModuleId)).Append(PhaseKeys.Analyze("health-check"));
        var progress = new InlineProgress<ProcedureProgress>(p => CheckingText = p.Message);

        ProcedurePlan? plan = null;
        try
        {
            plan = await _workbench.RunProcedureWorkAsync(
                $"Checking {procedure.Name}",
                phases,
                (host, stop) => new ProcedureRunner(host, _workbench.Session.Modules).PlanAsync(procedure, progress, runHealthCheck: true, stop));
        }
        catch (OperationCanceledException)
        {
            // leave plan null
        }
        catch (Exception ex)
        {
            _workbench.Session.Logger.Error($"Checking the procedure \"{procedure.Name}\" could not finish", "procedure", ex);
            _dialogs.Notify("Checking could not finish. The log has the details. Nothing was changed.", NoticeTone.Warning);
            ShowList();
            return;
        }

        if (plan is null)
        {
            _dialogs.Notify("Checking was stopped. Nothing was changed.", NoticeTone.Info);
            ShowList();
            return;
        }

        ShowPreview(plan);
    }

    /// <summary>
    /// Each row recomputes the summary when its ticks change, and the summary reads its counts from
    /// _plan.
    /// </summary>
    private void ShowPreview(ProcedurePlan plan)
    {
        _plan = plan;
        PlanSteps.Clear();
        foreach (var step in plan.Steps)
        {
            var row = new PlanStepViewModel(step);
            row.TicksChanged += (_, _) => UpdatePlanSummary();
            PlanSteps.Add(row);
        }
        UpdatePlanSummary();
        Stage = ProceduresStage.Preview;
        OnPropertyChanged(nameof(PageTitle));
    }

    /// <summary>
    /// With nothing ticked the summary says the run only looks. With two ticks and a positive
    /// BytesToClear it gives the count phrase and the formatted size. Skipped steps add one more
    /// sentence. Continue is re-queried at the end.
    /// </summary>
    private void UpdatePlanSummary()
    {
        if (_plan is null) return;
        var parts = new List<string>();

        var ticked = _plan.TickedCount;
        parts.Add(ticked == 0
            ? "Nothing is ticked, so this run only looks and changes nothing."
            : _plan.BytesToClear > 0
                ? $"{Words.Count(ticked, "change is", "changes are")} ticked, {ByteSize.Format(_plan.BytesToClear)} to clear."
                : $"{Words.Count(ticked, "change is", "changes are")} ticked.");

        if (_plan.Skipped.Count > 0)
            parts.Add($"{Words.Count(_plan.Skipped.Count, "step is", "steps are")} skipped, see why below.");

        parts.Add("Nothing has changed yet. Untick anything you do not want, or tick more, then continue.");
        PlanSummaryText = string.Join(" ", parts);
        ContinueCommand.RaiseCanExecuteChanged();
    }

    // -- Consent -------------------------------------------------------------

    public ObservableCollection<ConsentSectionViewModel> ConsentSections { get; } = [];

    public ObservableCollection<RunLineViewModel> RunLines { get; } = [];

    /// <summary>
    /// Not raised automatically. ShowConsent announces it after rebuilding the sections.
    /// </summary>
    public bool HasConsentSections => ConsentSections.Count > 0;

    public string ConsentSummaryText { get => _consentSummaryText; private set => SetProperty(ref _consentSummaryText, value); } private string _consentSummaryText = string.Empty;

    public bool NeedsRestoreTick
    {
        get;
        private set => SetProperty(ref field, value);
    }

    /// <summary>
    /// Bound to the restore-point checkbox. Each change re-evaluates Start and the waiting text.
    /// </summary>
    public bool RestoreAcknowledged
    {
        get;
        set { if (SetProperty(ref field, value)) RefreshStart(); }
    }

    /// <summary>
    /// Reads the workbench on demand and is announced again each time the consent screen opens.
    /// </summary>
    public string RestoreStatusText => _workbench.RestorePointStatus;

    public string RestorePointText { get => _restorePointText; private set => SetProperty(ref _restorePointText, value); } private string _restorePointText = string.Empty;

    public string WaitingText
    {
        get;
        private set { if (SetProperty(ref field, value)) OnPropertyChanged(nameof(HasWaitingText)); }
    } = string.Empty;

    public bool HasWaitingText => WaitingText.Length > 0;

    public RelayCommand BackToPreviewCommand { get; }

    public AsyncRelayCommand StartCommand { get; }

    /// <summary>
    /// All four must hold. For example, a single unconfirmed careful change, or an unacknowledged
    /// missing restore point, keeps Start disabled.
    /// </summary>
    private bool CanStart =>
        IsConsent && _plan is not null && _plan.Unconfirmed.Count == 0 &&
        (!NeedsRestoreTick || RestoreAcknowledged) &&
        !_workbench.IsBusy;

    private void ShowConsent()
    {
        if (_plan is null) return;
        // Consent rows reuse the preview row objects, keyed by item, so a tick on either screen is
        // the same tick. Every item in a consent section must appear in some preview step, and
        // items must not repeat across steps.
        var rows = PlanSteps.SelectMany(static s => s.Items).ToDictionary(static i => i.Item);

        ConsentSections.Clear();
        foreach (var section in _plan.Consent())
        {
            var consent = new ConsentSectionViewModel(section, section.Items.Select(i => rows[i]).ToList());
            // Any tick change on the consent screen re-checks whether Start may run.
            foreach (var row in consent.Items) row.Changed += OnConsentItemChanged;
            ConsentSections.Add(consent);
        }
        OnPropertyChanged(nameof(HasConsentSections));

        RunLines.Clear();
        // A checked step that changes shows its tick count, plus the size when BytesToClear is
        // above zero. A checked step that changes nothing says it only looks. An unchecked step
        // says it stops the procedure only when it is StopsHere with OnFailure Stop; every other
        // unchecked step shows as skipped.
        foreach (var step in _plan.Steps)
        {
            RunLines.Add(new RunLineViewModel(
                $"{step.Number}. {step.Name}",
                step.WasChecked
                    ? step.WillChange
                        ? step.BytesToClear > 0 ? $"{Words.Count(step.Ticked.Count, "change", "changes")}, {ByteSize.Format(step.BytesToClear)}" : Words.Count(step.Ticked.Count, "change", "changes")
                        : "Only looks"
                    : step.Status == StepPlanStatus.StopsHere && step.Step.OnFailure == StepFailure.Stop
                        ? "Needs a restart: the procedure stops here"
                        : "Skipped"));
        }

        // The extra tick is needed only when something will change and the workbench warns that a
        // restore point cannot be made.
        NeedsRestoreTick = _plan.ChangesTheMachine && _workbench.RestoreWarning;
        // Reset so each visit to the consent screen asks for the acknowledgement again.
        RestoreAcknowledged = false;
        OnPropertyChanged(nameof(RestoreStatusText));
        RestorePointText = !_plan.ChangesTheMachine
            ? "Nothing is ticked, so nothing will change and no restore point is needed."
            : NeedsRestoreTick
                ? "Windows cannot make a restore point right now."
                : "One restore point is made before the first change and covers the whole run.";
        ConsentSummaryText = _plan.ChangesTheMachine
            ? "The steps run one after another without asking again. You can stop it: the step in hand finishes, and the rest are skipped. Each step that changes something can be undone from History and undo where its tool supports undo."
            : "This run only looks. A report is saved at the end.";

        // The stage is set first because RefreshStart computes the waiting text only while
        // IsConsent.
        Stage = ProceduresStage.Consent;
        RefreshStart();
    }

    private void OnConsentItemChanged(object? sender, EventArgs e) => RefreshStart();

    /// <summary>
    /// Builds a hint for each condition still blocking Start, for example "untick it" for one
    /// unconfirmed change or "them" for several. It always re-queries StartCommand.
    /// </summary>
    private void RefreshStart()
    {
        if (_plan is not null && IsConsent)
        {
            var unconfirmed = _plan.Unconfirmed.Count;
            var waits = new List<string>();
            if (unconfirmed > 0) waits.Add($"Tick the {Words.Count(unconfirmed, "box", "boxes")} above to agree to each careful change, or go back and untick {(unconfirmed == 1 ? "it" : "them")}.");
            if (NeedsRestoreTick && !RestoreAcknowledged) waits.Add("Tick the box about the restore point to go on without one.");
            WaitingText = string.Join(" ", waits);
        }
        StartCommand.RaiseCanExecuteChanged();
    }

    // -- Run -----------------------------------------------------------------

    public bool IsStopping { get => field; private set { if (SetProperty(ref field, value)) StopCommand?.RaiseCanExecuteChanged(); } }

    public string RunText { get => _runText; private set => SetProperty(ref _runText, value); } private string _runText = string.Empty;

    public ObservableCollection<RunStepViewModel> RunSteps { get; } = [];

    public RelayCommand StopCommand { get; }

    /// <summary>
    /// IsStopping is set first, which disables Stop, so repeated clicks send one cancel. The
    /// running message is shown only during a run. A stopped check ends in CheckAsync's "stopped"
    /// notice.
    /// </summary>
    private void Stop()
    {
        if (!IsWorking || IsStopping) return;
        IsStopping = true;
        if (IsRunning) RunText = "Stopping after the step in hand. Nothing is cut off half way.";
        _workbench.CancelCommand.Execute(null);
    }

    private async Task StartAsync()
    {
        if (_plan is null || !CanStart) return;
        // Held locally so the run, report and history all use this plan even if _plan is cleared
        // during the run.
        var plan = _plan;
        // The last argument is true only when the technician chose to go on without a restore
        // point, and that choice is logged just below.
        var preconditions = new ExecutePreconditions(true, false, NeedsRestoreTick && RestoreAcknowledged);
        if (NeedsRestoreTick && RestoreAcknowledged)
            _workbench.Session.Logger.Warning($"Running the procedure \"{plan.Procedure.Name}\" without a restore point because the technician chose to continue.", "procedure");

        // For example, two changing steps with a restore point give restore-point, analyze and
        // execute for each step, then the health-check: six phases in all.
        var phases = new List<string>();
        if (plan.ChangesTheMachine && _workbench.WillCreateRestorePoint) phases.Add("restore-point");
        foreach (var step in plan.Steps.Where(static s => s.WillChange && s.Module is not null))
        {
            phases.Add(PhaseKeys.Analyze(step.Module!.Id));
            phases.Add(PhaseKeys.Execute(step.Module.Id));
        }
        if (plan.ChangesTheMachine) phases.Add(PhaseKeys.Analyze("health-check"));

        RunSteps.Clear();
        // Keyed by step number. Progress for any other number is ignored, and the step numbers
        // must be unique.
        var rows = plan.Steps.ToDictionary(static s => s.Number, static s => new RunStepViewModel(s));
        foreach (var row in rows.Values) RunSteps.Add(row);
        IsStopping = false;
        RunText = $"Starting {plan.Procedure.Name}";
        Stage = ProceduresStage.Running;

        var progress = new InlineProgress<ProcedureProgress>(p =>
        {
            if (!rows.TryGetValue(p.StepNumber, out var row)) return;
            switch (p.Kind)
            {
                case ProcedureProgressKind.StepStarted:
                    row.MarkRunning();
                    // While stopping, the stop message is kept rather than overwritten by the next
                    // step's message.
                    if (!IsStopping) RunText = p.Message;
                    break;
                case ProcedureProgressKind.StepFinished:
                    if (p.Outcome is not null) row.Show(p.Outcome);
                    break;
            }
        });

        var startedAt = DateTimeOffset.Now;
        RunResult? result = null;
        try
        {
            result = await _workbench.RunProcedureWorkAsync($"Running {plan.Procedure.Name}", phases, async (host, stop) =>
            {
                var runner = new ProcedureRunner(host, _workbench.Session.Modules);
                var outcome = await runner.RunAsync(plan, preconditions, progress, stop);

                AnalysisResult? after = null;
                // The after-run health check runs only when something changed, no stop was asked
                // for, and the module exists and is available. If it is cancelled, `after` stays
                // null and the outcome is still returned.
                if (outcome.ChangedSomething && !stop.IsCancellationRequested && runner.FindModule("health-check") is { } healthCheck && healthCheck.IsAvailable(out _))
                {
                    RunText = "Checking the computer again for the report";
                    try { after = await host.AnalyzeAsync(healthCheck, stop); }
                    catch (OperationCanceledException) { }
                }
                return new RunResult(outcome, after);
            });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _workbench.Session.Logger.Error($"The procedure \"{plan.Procedure.Name}\" could not finish", "procedure", ex);
        }

        // Without a result there is no report or history entry here. The page goes straight to
        // Done with a warning.
        if (result is null)
        {
            ResultText = "The procedure could not start or finish. The log has the details. Anything already changed is listed in History and undo.";
            ResultTone = "Warning";
            _reportPath = null;
            Stage = ProceduresStage.Done;
            return;
        }

        // The report takes the plan, the outcome, the health check after the run, any
        // system-snapshot findings already on the workbench, the start and end times, and the log
        // file path.
        var report = ProcedureReport.Build(plan, result.Outcome, result.HealthAfter, _workbench.Find("system-snapshot")?.Analysis?.Findings, startedAt, DateTimeOffset.Now, _workbench.Session.Logger.FilePath);
        _reportPath = null;
        try
        {
            // Only I/O, access and invalid-operation failures are caught. The run is still
            // recorded, with a null report path.
            _reportPath = HtmlReportWriter.Save(report, _workbench.Session.Logger);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _workbench.Session.Logger.Warning("The procedure report could not be saved.", "report", ex.Message);
        }

        // Recorded whether or not the report was saved.
        _workbench.RecordProcedureRun(ProcedureReport.HistoryEntryFor(result.Outcome, _reportPath), ProcedureReport.JobLines(result.Outcome));

        ResultText = result.Outcome.Summary;
        ResultTone = result.Outcome.Succeeded ? "Good" : "Warning";
        Stage = ProceduresStage.Done;
        // Raised explicitly because HasReport reads the _reportPath field, which sends no
        // notification of its own.
        OnPropertyChanged(nameof(HasReport));
        _dialogs.Notify(result.Outcome.Summary, result.Outcome.Succeeded ? NoticeTone.Good : NoticeTone.Warning);
    }

    /// <summary>
    /// Carries the runner's outcome together with the optional health analysis taken after the run.
    /// </summary>
    private sealed record RunResult(ProcedureOutcome Outcome, AnalysisResult? HealthAfter);

    // -- Done ----------------------------------------------------------------

    public string ResultText { get => _resultText; private set => SetProperty(ref _resultText, value); } private string _resultText = string.Empty;
    /// <summary>
    /// Holds the tone names "Good" or "Warning", chosen by whether the outcome succeeded.
    /// </summary>
    public string ResultTone { get => _resultTone; private set => SetProperty(ref _resultTone, value); } private string _resultTone = "Good";

    public bool HasReport => _reportPath is not null;

    public RelayCommand OpenReportCommand { get; }
    public RelayCommand FinishCommand { get; }
    public RelayCommand SeeHistoryCommand { get; }
}
