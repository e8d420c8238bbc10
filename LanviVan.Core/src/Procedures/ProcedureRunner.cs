using LanviVan.Core.Abstractions;
using LanviVan.Core.Platform;
using LanviVan.Core.Safety;

namespace LanviVan.Core.Procedures;

/// <summary>
/// Runs a <see cref="Procedure"/> through one <see cref="IProcedureHost"/>.
/// </summary>
public sealed class ProcedureRunner
{
    public const string LogId = "procedure";

    private readonly IProcedureHost _host;
    private readonly IReadOnlyList<IToolModule> _modules;

    public ProcedureRunner(IProcedureHost host, IReadOnlyList<IToolModule> modules)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _modules = modules ?? throw new ArgumentNullException(nameof(modules));
    }

    public IToolModule? FindModule(string id) =>
        _modules.FirstOrDefault(m => m.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    // ----- Refresh every choice --------------------------------------------------------------------

    /// <summary>
    /// Checks every step again on the computer, so the preview reflects what is there now and not what
    /// was there when the procedure was opened. Nothing is changed here.
    /// </summary>
    public async Task<ProcedurePlan> PlanAsync(Procedure procedure, IProgress<ProcedureProgress>? progress = null,
        bool runHealthCheck = true, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(procedure);

        int total = procedure.Steps.Count;
        _host.Log($"Checking the procedure \"{procedure.Name}\": {Words.Count(total, "step", "steps")}. Nothing is being changed yet.");

        var steps = new List<PlannedStep>();
        AnalysisResult? health = null;

        for (int i = 0; i < total; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            ProcedureStep step = procedure.Steps[i];
            int number = i + 1;
            IToolModule? module = FindModule(step.ModuleId);
            string name = module?.Name ?? step.ModuleId;

            progress?.Report(new ProcedureProgress(ProcedureProgressKind.Checking, number, total, name,
                $"Checking {name} ({number} of {total})"));

            PlannedStep planned = await PlanStepAsync(number, step, module, name, cancellationToken);
            steps.Add(planned);

            // The health check gives the report page what it shows under "Now". Use it once, if the
            // procedure already ran it.
            if (health == null && planned.WasChecked && module?.Id is "health-check")
            {
                health = planned.Analysis;
            }
        }

        // If the procedure itself did not run the health check, fetch it only so the report page has
        // something to show. It is never changed; analysing it is read-only.
        if (health == null && runHealthCheck &&
            FindModule("health-check") is { } healthModule && healthModule.IsAvailable(out _))
        {
            // Progress is reported as step total of total, because this check runs after every
            // step.
            progress?.Report(new ProcedureProgress(ProcedureProgressKind.Checking, total, total,
                healthModule.Name, "Checking the computer for the report"));
            AnalysisResult fetched = await _host.AnalyzeAsync(healthModule, cancellationToken);
            if (fetched.BlockedReason == null)
            {
                health = fetched;
            }
        }

        var plan = new ProcedurePlan { Procedure = procedure, Steps = steps, HealthBefore = health };

        foreach (PlannedStep skipped in plan.Skipped)
        {
            // Missing or unavailable tools are logged as errors. Blocked or waiting steps are
            // logged as ordinary lines.
            _host.Log($"Step {skipped.Number}, {skipped.Name}: {skipped.Reason}", isError:
                skipped.Status is StepPlanStatus.Unavailable or StepPlanStatus.Missing);
        }
        _host.Log($"The procedure \"{procedure.Name}\" would make {Words.Count(plan.TickedCount, "change", "changes")}.");

        return plan;
    }

    private async Task<PlannedStep> PlanStepAsync(int number, ProcedureStep step, IToolModule? module, string name,
        CancellationToken cancellationToken)
    {
        if (module == null)
        {
            return new PlannedStep
            {
                Number = number,
                Step = step,
                Name = name,
                Status = StepPlanStatus.Missing,
                Reason = "This tool is not part of this version of Brightfix, so this step is skipped.",
            };
        }
        // Tools marked INeverUnattended are skipped before IsAvailable or any analysis is called
        // on them.
        if (module is INeverUnattended)
        {
            return new PlannedStep
            {
                Number = number,
                Step = step,
                Module = module,
                Name = name,
                Status = StepPlanStatus.Unavailable,
                Reason = $"{name} never runs unattended, so it is not part of a procedure. Run it from its own page. " +
                         "This step is skipped.",
            };
        }
        if (!module.IsAvailable(out string? whyNot))
        {
            return new PlannedStep
            {
                Number = number,
                Step = step,
                Module = module,
                Name = name,
                Status = StepPlanStatus.Unavailable,
                Reason = $"{Words.Sentence(whyNot ?? "This tool cannot run on this computer.")} This step is skipped.",
            };
        }

        AnalysisResult analysis = await _host.AnalyzeAsync(module, cancellationToken);

        if (IsWaitingForRestart(analysis.BlockedReason))
        {
            return new PlannedStep
            {
                Number = number,
                Step = step,
                Module = module,
                Name = name,
                Analysis = analysis,
                Status = StepPlanStatus.WaitingForRestart,
                Reason = "Windows is waiting for a restart to finish updating. Restart first, then run this again.",
            };
        }
        if (analysis.BlockedReason != null)
        {
            return new PlannedStep
            {
                Number = number,
                Step = step,
                Module = module,
                Name = name,
                Analysis = analysis,
                Status = StepPlanStatus.Blocked,
                Reason = Words.Sentence(analysis.BlockedReason),
            };
        }

        // Every change this tool offers, apart from plain state entries, ticked as the step asks.
        var items = analysis.Changes
            .Where(c => c.Kind != CleanupKind.State)
            .Select(c => new PlannedItem(c, module.RiskLevel, ChangeSelector.Ticks(step, c, c.Selected, module.RiskLevel)))
            .ToList();

        return new PlannedStep
        {
            Number = number,
            Step = step,
            Module = module,
            Name = name,
            Analysis = analysis,
            Status = StepPlanStatus.Checked,
            Items = items,
        };
    }

    /// <summary>
    /// The match is on the exact sentence text, ordinal and case-sensitive. If the wording produced
    /// by the analysis changes, restart detection falls back to Blocked or Failed.
    /// </summary>
    internal static bool IsWaitingForRestart(string? text) =>
        text is not null && text.Contains("Windows is waiting for a restart to finish updating. Restart first, then run this again.", StringComparison.Ordinal);

    // ----- Run what is ticked, in order -------------------------------------------------------------

    /// <summary>
    /// Runs the ticked items of every step, in order, stopping where the plan says to stop.
    ///
    /// Each step is loaded again from the computer immediately before it runs and only the items the
    /// person still ticks are executed. An item that is now riskier than was agreed to is not run. Nothing
    /// that is not ticked, or that was ticked but is no longer there, is touched.
    /// </summary>
    public async Task<ProcedureOutcome> RunAsync(ProcedurePlan plan, ExecutePreconditions preconditions,
        IProgress<ProcedureProgress>? progress = null, CancellationToken stopToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(preconditions);

        string name = plan.Procedure.Name;
        int total = plan.Steps.Count;
        // Any careful change that is ticked but not confirmed refuses the whole run before any
        // step or restore point. In that case Steps is empty and nothing is logged per step.
        IReadOnlyList<PlannedItem> refused = plan.Unconfirmed;

        if (refused.Count > 0)
        {
            _host.Log($"Refused to run \"{name}\": {Words.Count(refused.Count, "careful change was", "careful changes were")} not confirmed.", isError: true);
            return new ProcedureOutcome
            {
                Procedure = plan.Procedure,
                Steps = [],
                Refused = true,
                Summary = $"Nothing was run. {Words.Count(refused.Count, "careful change needs", "careful changes need")} to be confirmed first.",
            };
        }

        // One restore point for the whole procedure, before the first change, not one per step.
        ExecutePreconditions first = preconditions with
        {
            RestorePointDescription = preconditions.RestorePointDescription ?? $"Brightfix before {name}",
        };

        _host.Log($"Starting the procedure \"{name}\": {Words.Count(total, "step", "steps")}, {Words.Count(plan.TickedCount, "change", "changes")} agreed.");

        var outcomes = new List<ProcedureStepOutcome>();
        RestorePointResult? restorePoint = null;
        string? stopReason = null;
        bool stoppedByUser = false;

        foreach (PlannedStep step in plan.Steps)
        {
            // Stop means: no further steps run and no further changes are made. Only a step that is
            // already in progress is allowed to finish.
            if (stopReason == null && stopToken.IsCancellationRequested)
            {
                stoppedByUser = true;
                stopReason = "You stopped the procedure.";
                _host.Log($"The procedure \"{name}\" was stopped by the user before step {step.Number}.");
            }
            // Once a stop reason is set, every remaining step is recorded as NotRun, so the
            // outcome always has one entry per planned step.
            if (stopReason != null)
            {
                outcomes.Add(NotRun(step));
                continue;
            }

            progress?.Report(new ProcedureProgress(ProcedureProgressKind.StepStarted, step.Number, total,
                step.Name, $"Step {step.Number} of {total}: {step.Name}"));

            ProcedureStepOutcome outcome = await RunStepAsync(step, first);
            outcomes.Add(outcome);

            _host.Log($"Step {step.Number}, {step.Name}: {outcome.Summary}", !outcome.Finished);
            progress?.Report(new ProcedureProgress(ProcedureProgressKind.StepFinished, step.Number, total,
                step.Name, outcome.Summary, outcome));

            // A restore point, once made, covers everything that follows in the same run. So later
            // steps do not each make another one.
            if (outcome.Result != null && !outcome.BlockedBySafety)
            {
                restorePoint ??= outcome.RestorePoint;
                first = first with { RestorePointRequired = false };
            }

            if (outcome.BlockedBySafety)
            {
                // A step blocked by safety may still report a restore point. It is kept if none
                // was recorded earlier.
                restorePoint ??= outcome.RestorePoint;
                stopReason = "Windows could not make a restore point, so nothing more was run.";
                continue;
            }

            // A failure on a step set to continue leaves stopReason null, so later steps still
            // run. NeedsRestart also counts as not finished here.
            if (!outcome.Finished && step.Step.OnFailure == StepFailure.Stop)
            {
                stopReason = outcome.Status == StepRunStatus.NeedsRestart
                    ? $"Step {step.Number}, {step.Name}, needs a restart first, and it is set to stop the procedure."
                    : $"Step {step.Number}, {step.Name}, did not finish, and it is set to stop the procedure.";
            }
        }

        // When a stop happens on the last step, no later step is marked NotRun. StoppedEarly is
        // then false and StopReason is dropped from the outcome, unless that last step was blocked
        // by safety.
        bool stoppedEarly = stopReason != null && outcomes.Any(o => o.Status == StepRunStatus.NotRun);
        if (stopReason != null && !stoppedEarly && outcomes.LastOrDefault()?.BlockedBySafety == true)
        {
            stoppedEarly = true;
        }

        var done = new ProcedureOutcome
        {
            Procedure = plan.Procedure,
            Steps = outcomes,
            RestorePoint = restorePoint,
            StoppedEarly = stoppedEarly,
            StoppedByUser = stoppedByUser,
            StopReason = stoppedEarly ? stopReason : null,
            Summary = string.Empty,
        };
        // Summarise reads the finished outcome, so Summary is first built empty and then filled in
        // with a copy.
        done = done with { Summary = Summarise(done) };
        _host.Log(done.Summary, isError: !done.Succeeded);
        return done;
    }

    /// <summary>
    /// Runs one ticked step from a fresh analysis.
    /// </summary>
    private async Task<ProcedureStepOutcome> RunStepAsync(PlannedStep step, ExecutePreconditions preconditions)
    {
        IToolModule? module = step.Module;

        if (step.Status is StepPlanStatus.Missing or StepPlanStatus.Unavailable)
        {
            return Outcome(step, StepRunStatus.Skipped, step.Reason ?? "Skipped.");
        }
        if (step.Status == StepPlanStatus.WaitingForRestart)
        {
            return Outcome(step, StepRunStatus.NeedsRestart,
                "Windows is waiting for a restart to finish updating. Restart first, then run this again.") with { Analysis = step.Analysis };
        }
        if (step.Status == StepPlanStatus.Blocked)
        {
            return Outcome(step, StepRunStatus.Failed, $"This tool could not be checked. {step.Reason}") with { Analysis = step.Analysis };
        }

        IReadOnlyList<PlannedItem> agreed = step.Ticked;
        // A step can reach this point with no module only if its status was Checked, which does
        // not happen in PlanStepAsync. The check keeps the null use below unreachable.
        if (module == null || agreed.Count == 0)
        {
            // Nothing ticked: this step finishes without changing anything.
            return Outcome(step, StepRunStatus.Checked, $"Checked only. {step.Analysis?.Summary}") with { Analysis = step.Analysis };
        }

        // Load the step again, from the computer, right now: the preview is not trusted for anything
        // that is about to be removed.
        AnalysisResult fresh;
        try
        {
            // CancellationToken.None is used once this step has started, because a stop lets the
            // step in progress finish. The stop is only checked between steps in RunAsync.
            fresh = await _host.AnalyzeAsync(module, CancellationToken.None);
        }
        catch (Exception ex)
        {
            return Outcome(step, StepRunStatus.Failed, $"Could not check {step.Name} again before running it: {ex.Message}");
        }

        if (IsWaitingForRestart(fresh.BlockedReason))
        {
            return Outcome(step, StepRunStatus.NeedsRestart,
                "Nothing was changed. Windows is waiting for a restart to finish updating. Restart first, then run this again.") with { Analysis = fresh };
        }
        if (fresh.BlockedReason != null)
        {
            return Outcome(step, StepRunStatus.Failed,
                $"Nothing was changed. {Words.Sentence(fresh.BlockedReason)}") with { Analysis = fresh };
        }

        // Reconcile sets Selected on the changes in fresh. This must happen before ExecuteAsync,
        // which receives the same fresh object.
        Reconciled match = Reconcile(agreed, step.Items, fresh, module.RiskLevel);
        IReadOnlyList<string> notes = Notes(match);

        // If nothing is left to run, ExecuteAsync is not called. No restore point is attempted and
        // no change is made.
        if (match.ToRun == 0)
        {
            return Outcome(step, StepRunStatus.NothingLeft, Join("Nothing was left to do.", notes)) with
            {
                Analysis = fresh,
                Gone = match.Gone,
                ChangedSinceAgreed = match.Changed,
                NewLeftAlone = match.New,
            };
        }

        ExecuteOutcome executed;
        try
        {
            executed = await _host.ExecuteAsync(module, fresh, preconditions, CancellationToken.None);
        }
        catch (Exception ex)
        {
            return Outcome(step, StepRunStatus.Failed, $"Something went wrong: {ex.Message}") with { Analysis = fresh };
        }

        // A safety block counts as Failed even if a result came back. A summary containing the
        // restart sentence takes precedence over the Succeeded flag.
        StepRunStatus status = executed.BlockedBySafety ? StepRunStatus.Failed
            : IsWaitingForRestart(executed.Result.Summary) ? StepRunStatus.NeedsRestart
            : executed.Result.Succeeded ? StepRunStatus.Finished : StepRunStatus.Failed;

        return Outcome(step, status, Join(executed.Result.Summary, notes)) with
        {
            Result = executed.Result,
            Analysis = fresh,
            RestorePoint = executed.RestorePoint,
            BlockedBySafety = executed.BlockedBySafety,
            UndoFile = executed.UndoFile,
            Gone = match.Gone,
            ChangedSinceAgreed = match.Changed,
            NewLeftAlone = match.New,
        };
    }

    // ----- Reconciling a fresh analysis with the agreed list ----------------------------------------

    /// <summary>
    /// What the agreed items became when the step was loaded again: still ticked, gone, changed since
    /// they were agreed, or something new that was not here at the preview.
    /// </summary>
    internal readonly record struct Reconciled(int ToRun, int Gone, int Changed, int New);

    /// <summary>
    /// Compares a step's agreed items with a fresh analysis, item by item. The fresh analysis is
    /// authoritative: its changes are ticked or unticked according to what was agreed.
    ///
    /// Anything the person agreed to whose state is no longer there when the step is loaded again is reported
    /// as gone and not run. An item is run only if the person still has it selected; everything else in
    /// the analysis, and anything that arrived since the preview, is left exactly as it is.
    /// </summary>
    internal static Reconciled Reconcile(IReadOnlyList<PlannedItem> agreed, IEnumerable<PlannedItem> previewed,
        AnalysisResult fresh, RiskLevel toolRisk)
    {
        // Keys of every item shown in the preview, ticked or not. A fresh change whose key is
        // missing here counts as new; one that was previewed but not agreed is left alone without
        // being counted.
        var previewedKeys = previewed.Select(i => i.Key).ToHashSet(StringComparer.Ordinal);
        var agreedByKey = new Dictionary<string, PlannedItem>(StringComparer.Ordinal);
        foreach (PlannedItem item in agreed)
        {
            // TryAdd keeps the first agreed item for a key, so duplicate keys in the agreed list
            // are counted once. They do not throw.
            agreedByKey.TryAdd(item.Key, item);
        }

        int run = 0, changed = 0, arrived = 0;
        var matched = new HashSet<string>(StringComparer.Ordinal);

        foreach (PlannedChange change in fresh.Changes)
        {
            if (change.Kind == CleanupKind.State)
            {
                // State entries are never run, even if the fresh analysis arrived with them
                // selected. Each change's Selected flag is overwritten here, because ExecuteAsync
                // runs the fresh analysis as it now stands.
                change.Selected = false;
                continue;
            }

            string key = ChangeIdentity.Of(change);
            if (!agreedByKey.TryGetValue(key, out PlannedItem? was))
            {
                // New since the preview: never part of what the person agreed to, so it is left alone.
                change.Selected = false;
                if (!previewedKeys.Contains(key))
                {
                    arrived++;
                }
                continue;
            }
            matched.Add(key);

            if (IsRiskier(was, change, toolRisk))
            {
                // The state under this key is now riskier or less reversible than what was agreed, so it
                // is not run. Only this item stops; the rest of the step still runs.
                change.Selected = false;
                changed++;
                continue;
            }

            // Selected must be set explicitly, because the fresh analysis may carry its own
            // defaults. Only matched items that are not riskier reach this line.
            change.Selected = true;
            run++;
        }

        // Agreed keys that no fresh change matched are reported as gone. For example, if 3 are
        // agreed and 1 is missing from the fresh analysis, Gone is 1 and that item is never run.
        int removedSinceAgreed = agreedByKey.Keys.Count(k => !matched.Contains(k));

        return new Reconciled(run, removedSinceAgreed, changed, arrived);
    }

    /// <summary>
    /// Whether the same item is, now, something the person would not have agreed to: more risky, less
    /// reversible, or with a confirmation it did not have before. Then it is reported back instead of
    /// being run.
    /// </summary>
    internal static bool IsRiskier(PlannedItem agreed, PlannedChange now, RiskLevel toolRisk)
    {
        // The risk is compared against the level recorded when the item was agreed, not against
        // the tool's current level. An equal or lower level still runs.
        if (SecondQuestion.RiskOf(now, toolRisk) > agreed.Risk)
        {
            return true;
        }
        // A loss of reversibility alone is enough to hold the item back. Gaining reversibility
        // never is.
        if (agreed.Change.IsReversible && !now.IsReversible)
        {
            return true;
        }
        string before = agreed.Change.SecondConfirmation?.Trim() ?? string.Empty;
        string after = now.SecondConfirmation?.Trim() ?? string.Empty;
        // A second confirmation that is new or has different text counts as riskier. One that was
        // dropped does not. Trimming means whitespace-only differences are ignored.
        return after.Length > 0 && !after.Equals(before, StringComparison.Ordinal);
    }

    // ----- What the person is shown for the step ----------------------------------------------------

    private static IReadOnlyList<string> Notes(Reconciled match)
    {
        var notes = new List<string>();
        if (match.Gone > 0)
        {
            notes.Add($"{Words.Count(match.Gone, "agreed item was", "agreed items were")} already gone.");
        }
        if (match.Changed > 0)
        {
            notes.Add($"{Words.Count(match.Changed, "item had", "items had")} changed since you agreed, " +
                      $"so {(match.Changed == 1 ? "it was" : "they were")} left alone.");
        }
        if (match.New > 0)
        {
            notes.Add($"{Words.Count(match.New, "new item", "new items")} found since the preview " +
                      $"{(match.New == 1 ? "was" : "were")} left alone.");
        }
        return notes;
    }

    /// <summary>
    /// The first sentence is normalised by Words.Sentence only when notes follow it. Otherwise it
    /// is returned unchanged.
    /// </summary>
    private static string Join(string first, IReadOnlyList<string> rest) =>
        rest.Count == 0 ? first : Words.Sentence(first) + " " + string.Join(" ", rest);

    /// <summary>
    /// ModuleId falls back to the step's stored id when the tool is missing, so outcomes still
    /// identify the step.
    /// </summary>
    private static ProcedureStepOutcome Outcome(PlannedStep step, StepRunStatus status, string summary) => new()
    {
        Number = step.Number,
        ModuleId = step.Module?.Id ?? step.Step.ModuleId,
        Name = step.Name,
        Status = status,
        Summary = summary.Trim(),
    };

    private static ProcedureStepOutcome NotRun(PlannedStep step) =>
        Outcome(step, StepRunStatus.NotRun, "Not run, because the procedure stopped before this step.");

    internal static string Summarise(ProcedureOutcome outcome)
    {
        string name = outcome.Procedure.Name;
        var sentences = new List<string>();

        if (outcome.StoppedEarly)
        {
            sentences.Add($"{name} stopped early.");
            if (outcome.StopReason != null)
            {
                sentences.Add(outcome.StopReason);
            }
        }
        else
        {
            sentences.Add($"{name} finished.");
        }

        int changes = outcome.ChangesApplied;
        long bytes = outcome.BytesReclaimed;
        // This relies on ChangedSomething instead of the count, so the wording follows the
        // outcome's own rule for what counts as a change.
        if (!outcome.ChangedSomething)
        {
            sentences.Add("Nothing was changed.");
        }
        else
        {
            sentences.Add(bytes > 0
                ? $"{Words.Count(changes, "change", "changes")} made, {ByteSize.Format(bytes)} cleared."
                : $"{Words.Count(changes, "change", "changes")} made.");
        }

        int needsRestart = outcome.Steps.Count(s => s.Status == StepRunStatus.NeedsRestart);
        int failed = outcome.Steps.Count(s => s.Status == StepRunStatus.Failed);
        int skipped = outcome.Steps.Count(s => s.Status == StepRunStatus.Skipped);
        if (needsRestart > 0)
        {
            sentences.Add($"{Words.Count(needsRestart, "step needs", "steps need")} a restart first.");
        }
        if (failed > 0)
        {
            sentences.Add($"{Words.Count(failed, "step", "steps")} did not finish cleanly, see the details.");
        }
        if (skipped > 0)
        {
            sentences.Add($"{Words.Count(skipped, "step was", "steps were")} skipped.");
        }

        return string.Join(" ", sentences);
    }
}
