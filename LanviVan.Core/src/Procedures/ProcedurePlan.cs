using System.Runtime.Versioning;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Reporting;
using LanviVan.Core.Safety;
using LanviVan.Core.SystemInfo;

namespace LanviVan.Core.Procedures;

// ---------------------------------------------------------------------------
// What a procedure would do, written down before anything is done with it.
// ---------------------------------------------------------------------------

/// <summary>
/// One change the plan has decided on, with the risk it carries and whether it
/// needs a goahead of its own.
/// </summary>
public sealed class PlannedItem
{
    private bool _ticked;
    private bool _confirmed;

    public PlannedItem(PlannedChange change, RiskLevel toolRisk, bool ticked)
    {
        Change = change ?? throw new ArgumentNullException(nameof(change));
        // Risk and Key are taken once here from the change as proposed; they do not follow later
        // edits to the tick or the goahead.
        Risk = SecondQuestion.RiskOf(change, toolRisk);
        Key = ChangeIdentity.Of(change);
        // TickedByProcedure keeps what the procedure chose when the plan was made; Ticked starts
        // from the same value but follows the person's later edits.
        TickedByProcedure = ticked;
        _ticked = ticked;
    }

    /// <summary>
    /// What changing it would actually do, exactly as the module proposed it.
    /// </summary>
    public PlannedChange Change { get; }

    /// <summary>
    /// What the change is named by in the report and in the history (ChangeIdentity).
    /// </summary>
    public string Key { get; }

    /// <summary>What carrying out this change amounts to (SecondQuestion.RiskOf).</summary>
    public RiskLevel Risk { get; }

    /// <summary>whether the procedure ticked it when the plan was made</summary>
    public bool TickedByProcedure { get; }

    /// <summary>
    /// Whether carrying it out needs a goahead of its own: it carries a second
    /// confirmation of its own, or it is of risk high.
    /// </summary>
    public bool NeedsConfirmation => Risk == RiskLevel.High || !string.IsNullOrWhiteSpace(Change.SecondConfirmation);

    /// <summary>whether the change is to be carried out; unticking it withdraws its goahead</summary>
    public bool Ticked
    {
        get => _ticked;
        set
        {
            // An unchanged value returns before Changed is raised, so listeners see only real
            // transitions and setting the same value repeatedly costs nothing.
            if (_ticked == value)
            {
                return;
            }

            _ticked = value;

            if (!value)
            {
                // Unticking withdraws the goahead, so ticking the change again asks for it afresh
                // instead of reviving a goahead given earlier.
                _confirmed = false;
            }

            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>whether its goahead has been given; only a ticked change can hold one</summary>
    public bool Confirmed
    {
        get => _confirmed;
        set
        {
            if (_confirmed == value)
            {
                return;
            }

            // Clearing while unticked makes a goahead given to an unticked change never stick.
            // Setting true on an unticked item stores false but still raises Changed, so the item
            // always holds Confirmed only while Ticked is true.
            _confirmed = value && _ticked;
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// What is put in front of the person for it: what it does, followed by the
    /// change's own second-confirmation wording when it has one.
    /// </summary>
    public string ConfirmationText
    {
        get
        {
            // A wording that is only white space counts as none, matching NeedsConfirmation, which
            // ignores such a wording too.
            var stated = Change.SecondConfirmation?.Trim();

            if (!string.IsNullOrEmpty(stated))
            {
                return $"{Change.Description}. {stated}";
            }

            // An irreversible change gets the stronger notice; a high-risk reversible change
            // without its own wording gets the milder one.
            if (!Change.IsReversible)
            {
                return $"{Change.Description}. This cannot be taken back automatically. If "
                     + "something goes wrong, the restore point is the way back.";
            }

            return $"{Change.Description}. This is a careful change. If something goes wrong, "
                 + "the restore point is the way back.";
        }
    }

    public event EventHandler Changed;
}

/// <summary>
/// One step of a procedure, laid out against the machine it would be run on:
/// the module found for it, the changes its options pick, and what to say if
/// there is nothing to say.
/// </summary>
public sealed class PlannedStep
{
    /// <summary>its place in the procedure, for the log and the progress window</summary>
    public required int Number { get; init; }

    /// <summary>the module named</summary>
    public required ProcedureStep Step { get; init; }

    /// <summary>
    /// The module found in today's catalogue, or <c>null</c> when the procedure names
    /// one this software does not have.
    /// </summary>
    public IToolModule Module { get; init; }

    /// <summary>the module's name, so a report can name an absent module too</summary>
    public required string Name { get; init; }

    /// <summary>what the step will make of its options (StepPlanStatus)</summary>
    public required StepPlanStatus Status { get; init; }

    /// <summary>
    /// Why the step is not Checked.
    /// </summary>
    public string Reason { get; init; }

    /// <summary>
    /// The research the step made.
    /// </summary>
    public AnalysisResult Analysis { get; init; }

    /// <summary>whether anything was asked of it (StepPlanStatus.Checked)</summary>
    public bool WasChecked => Status == StepPlanStatus.Checked;

    /// <summary>the changes the step will carry out: those ticked, from changes it found</summary>
    public IReadOnlyList<PlannedItem> Ticked =>
        WasChecked ? Items.Where(i => i.Ticked).ToList() : [];

    /// <summary>whether there is anything in the step to carry out</summary>
    public bool WillChange => Ticked.Count > 0;

    /// <summary>what the changes that are wanted would give back, in bytes</summary>
    public long BytesToClear => Ticked.Sum(i => i.Change.BytesReclaimed);

    /// <summary>
    /// What the person is asked about the step, or <c>null</c> when there is nothing to ask: no module, or
    /// nothing the step is to carry out.
    ///
    /// <para>
    /// The question the step's ticked changes earn (SecondQuestion.Build), with the module's
    /// apply notice for them when it has one.
    /// </para>
    /// </summary>
    public CarefulQuestion CarefulQuestion()
    {
        // No question is asked for a step with no module or with nothing ticked; Consent skips
        // such steps.
        if (Module is null || !WillChange)
        {
            return null;
        }

        // The ticked list is made once and handed both to the question and to the module's apply
        // notice, so the two describe the same changes.
        var ticked = Ticked.Select(i => i.Change).ToList();

        return SecondQuestion.Build(
            Name,
            Module.RiskLevel,
            ticked,
            (Module as IHasApplyNotice)?.ApplyNoticeFor(ticked));
    }

    public IReadOnlyList<PlannedItem> Items { get; init; } = [];
}

/// <summary>
/// One part of what a procedure asks before it changes anything: the step, what the
/// person is asked of it, and the changes in it that need a goahead.
/// </summary>
public sealed record ConsentSection(
    PlannedStep Step,
    IReadOnlyList<string> Paragraphs,
    IReadOnlyList<PlannedItem> Items);

/// <summary>
/// A procedure worked out against the machine it would be run on: which modules
/// it would run and what each would tick - or, equally importantly, what it
/// will not tick and why.
/// </summary>
public sealed class ProcedurePlan
{
    public required Procedure Procedure { get; init; }
    public required IReadOnlyList<PlannedStep> Steps { get; init; }

    /// <summary>
    /// Counts only ticked changes in checked steps; ticks left on skipped steps never count.
    /// </summary>
    public int TickedCount => Steps.Sum(s => s.Ticked.Count);

    /// <summary>whether a run would change anything at all</summary>
    public bool ChangesTheMachine => TickedCount > 0;

    /// <summary>What the changes that are wanted would give back, in bytes.</summary>
    public long BytesToClear => Steps.Sum(s => s.BytesToClear);

    /// <summary>
    /// The health research taken when the plan was worked out: the machine's state
    /// before the run.
    /// </summary>
    public AnalysisResult HealthBefore { get; init; }

    /// <summary>
    /// When the plan was drawn.
    /// </summary>
    public DateTimeOffset MadeAt { get; init; } = DateTimeOffset.Now;

    /// <summary>the steps the procedure asked for that will not run</summary>
    public IReadOnlyList<PlannedStep> Skipped => Steps.Where(s => !s.WasChecked).ToList();

    /// <summary>
    /// The consent sections the procedure asks before it changes anything, one for each step
    /// that has a question to ask (PlannedStep.CarefulQuestion).
    /// </summary>
    public IReadOnlyList<ConsentSection> Consent()
    {
        var sections = new List<ConsentSection>();

        foreach (var step in Steps)
        {
            var question = step.CarefulQuestion();

            if (question is null)
            {
                continue;
            }

            // The section's items are only the ticked changes that need a goahead; a section can
            // be empty of items and still carry paragraphs from the question.
            sections.Add(new ConsentSection(
                step,
                question.Paragraphs,
                step.Ticked.Where(i => i.NeedsConfirmation).ToList()));
        }

        return sections;
    }

    /// <summary>
    /// The ticked changes that need a goahead which has not been given, in order.
    /// </summary>
    public IReadOnlyList<PlannedItem> Unconfirmed =>
        Steps.SelectMany(s => s.Ticked)
             .Where(i => i.NeedsConfirmation && !i.Confirmed)
             .ToList();

    /// <summary>
    /// Gives the goahead to every ticked change that needs one.
    /// </summary>
    public void ConfirmAll()
    {
        // Only ticked changes are visited, so every goahead set here holds; unticked changes stay
        // unconfirmed.
        foreach (var item in Steps.SelectMany(s => s.Ticked)
                                  .Where(i => i.NeedsConfirmation))
        {
            item.Confirmed = true;
        }
    }
}

/// <summary>
/// A run of a procedure, written down as the same document a tuning-up writes.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ProcedureReport
{
    /// <summary>
    /// Writes a procedure's run down as the same document a tuning-up writes, titled after
    /// the procedure, with each step named by its number in the procedure (TuneUpReport.Build).
    /// </summary>
    public static RunReport Build(
        ProcedurePlan plan,
        ProcedureOutcome outcome,
        AnalysisResult healthAfter,
        IReadOnlyList<Finding> snapshotFindings,
        DateTimeOffset startedAt,
        DateTimeOffset finishedAt,
        string logPath)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(outcome);

        // Only steps with both a module and a research become tune-up steps; every step that was
        // not checked is listed as skipped, as its name and reason, so an absent module still
        // appears in the report.
        var tuneUpPlan = new TuneUpPlan(
            plan.Steps
                .Where(s => s.Module is not null && s.Analysis is not null)
                .Select(s => new TuneUpStep(s.Module!, s.Analysis!))
                .ToList(),
            plan.Skipped.Select(s => s.Name + ": " + s.Reason).ToList());

        var tuneUpOutcome = new TuneUpOutcome(
            outcome.Steps.Select(s => new TuneUpModuleOutcome(
                s.ModuleId, $"{s.Number}. {s.Name}", ActionFor(s))).ToList(),
            outcome.RestorePoint,
            outcome.StoppedEarly,
            outcome.Summary);

        var (freeBefore, totalBefore) = TuneUpReport.SystemDrive();
        // The state before is taken from the findings when the plan was made, with the drive
        // figures as read now, at report time.
        var machineBefore = MachineState.From(
            plan.HealthBefore?.Findings ?? [], plan.MadeAt, freeBefore, totalBefore);

        // The state afterwards: from the health research taken after the run when there
        // is one; otherwise, when nothing was changed, the state before still holds.
        // A run that changed something without a fresh research has no state after.
        var machineAfter = healthAfter is not null
            ? TuneUpReport.After(healthAfter)
            : outcome.ChangedSomething || plan.HealthBefore is null
                ? null
                : TuneUpReport.After(plan.HealthBefore);

        // the machine facts come from the plan's checked snapshot step when there is
        // one, otherwise from the findings handed in
        var snapshotCard = plan.Steps.FirstOrDefault(s => s.Module?.Id == "system-snapshot" && s.WasChecked)
                            ?.Analysis?.Findings;

        // Falls back in order: the snapshot step's findings, then those handed in, then none.
        var snapshot = snapshotCard ?? snapshotFindings ?? Array.Empty<Finding>();

        return TuneUpReport.Build(
                   tuneUpPlan, tuneUpOutcome, machineBefore, machineAfter, startedAt, finishedAt, logPath, false) with {
            Title = $"{plan.Procedure.Name} report",
            Machine = TuneUpReport.MachineFacts(snapshot)
        };
    }

    /// <summary>
    /// What stands for a step's action in the report: its own result's figures where it has
    /// one, otherwise only whether it finished and its summary.
    /// </summary>
    internal static ExecutionResult ActionFor(ProcedureStepOutcome step)
    {
        var result = step.Result;

        if (result is not null)
        {
            return new ExecutionResult
            {
                ModuleId = step.ModuleId,
                Succeeded = step.Finished, // a run it was stopped in did not do what it was asked
                Summary = step.Summary,
                ChangesApplied = result.ChangesApplied,
                ChangesSkipped = result.ChangesSkipped,
                BytesReclaimed = result.BytesReclaimed,
                Warnings = result.Warnings,
                Errors = result.Errors,
                WasCancelled = result.WasCancelled
            };
        }

        // A step with no result of its own still has an entry, carrying only whether it finished
        // and its summary.
        return new ExecutionResult
        {
            ModuleId = step.ModuleId,
            Succeeded = step.Finished,
            Summary = step.Summary
        };
    }

    /// <summary>the history entry for a whole procedure run</summary>
    public static LanviVan.Core.History.HistoryEntry HistoryEntryFor(
        ProcedureOutcome outcome, string reportFile) =>
        new()
        {
            Id = LanviVan.Core.History.RunHistory.NewId(),
            When = DateTimeOffset.Now,
            Kind = LanviVan.Core.History.HistoryKind.Procedure,
            ModuleId = "procedure",
            Title = $"Procedure: {outcome.Procedure.Name}",
            Summary = outcome.Summary,
            Succeeded = outcome.Succeeded,
            BytesReclaimed = outcome.BytesReclaimed,
            ReportFile = reportFile
        };

    /// <summary>
    /// Lines for the steps that have no result of their own, or that the safety rules
    /// barred: each step's name and its summary as a sentence.
    /// </summary>
    public static IReadOnlyList<string> JobLines(ProcedureOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(outcome);

        // A step barred by the safety rules gets a line even when it has a result, so the refusal
        // is written out beside the steps that never ran.
        return outcome.Steps
            .Where(s => s.Result is null || s.BlockedBySafety)
            .Select(s => s.Name + ": " + Platform.Words.Sentence(s.Summary))
            .ToList();
    }

    /// <summary>
    /// A history entry for one step's run; it is reversible, and names its undo file,
    /// when the result carries an undo.
    /// </summary>
    public static LanviVan.Core.History.HistoryEntry HistoryEntryForStep(
        string moduleId, string name, ExecutionResult result, string undoFile) =>
        new()
        {
            Id = LanviVan.Core.History.RunHistory.NewId(),
            When = DateTimeOffset.Now,
            Kind = LanviVan.Core.History.HistoryKind.Run,
            ModuleId = moduleId,
            Title = name,
            Summary = result.Summary,
            Succeeded = result.Succeeded,
            BytesReclaimed = result.BytesReclaimed,
            UndoFile = result.Undo is null ? null : undoFile,
            Reversible = result.Undo is not null
        };
}
