using System.Runtime.Versioning;
using LanviVan.Core.Abstractions;
using LanviVan.Core.History;
using LanviVan.Core.Reporting;
using LanviVan.Core.Safety;

namespace LanviVan.Core.Background;

/// <summary>
/// Carries out one scheduled Autopilot run: plans, narrows the plan, runs it, and records what happened.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class AutopilotExecutor : IAutopilotExecutor
{
    /// <summary>
    /// The session is shared with the planner and runner for the whole run; the constructor refuses
    /// a null one, so RunAsync never has to check for it.
    /// </summary>
    private readonly ToolkitSession _session;
    private readonly RunHistory _history;

    public AutopilotExecutor(ToolkitSession session, RunHistory? history = null)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        // With no history supplied, one is made on the session's logger, so every run can still
        // append its lines.
        _history = history ?? new RunHistory(session.Logger);
    }

    /// <summary>
    /// What the run asks for before it changes anything: a restore point, under Autopilot's own name.
    /// </summary>
    public static ExecutePreconditions Preconditions { get; } =
        new ExecutePreconditions(true, false, false, AutopilotWording.RestorePointDescription);

    /// <summary>
    /// Plans a tune-up, keeps only what Autopilot may do unattended, runs it, and saves a report and
    /// History lines when something changed or went wrong.
    /// </summary>
    public async Task<AutopilotRunResult> RunAsync(CancellationToken cancellationToken)
    {
        var log = _session.Logger;
        var runner = new TuneUpRunner(_session);
        // Taken before planning, so the report's time span covers the planning as well as the
        // changes.
        var startedAt = DateTimeOffset.Now;

        log.Info("Autopilot is checking what it may tidy up. Nothing is being changed yet.", "autopilot");
        // Passing null here, and to AfterAsync and Save below, is what every call in this file
        // does.
        var suggested = await runner.PlanAsync(null, cancellationToken).ConfigureAwait(false);
        // Filter unticks changes on the steps it keeps, so the plan object passed to RunAsync
        // below is the narrowed one.
        var plan = AutopilotPlanner.Filter(suggested);

        // Only mentioned when something was held back, so a run that kept everything adds no extra
        // log line.
        if (plan.LeftOut > 0)
        {
            log.Info(
                $"Autopilot left out {plan.LeftOut} suggested or riskier changes. Those are for you to decide in Brightfix.",
                "autopilot");
        }

        // An early exit writes no report and no History lines, and reports success with zero
        // changes and no notification.
        if (!plan.HasWork)
        {
            log.Info(AutopilotWording.NothingToDo, "autopilot");
            return new AutopilotRunResult(true, 0, 0, AutopilotWording.NothingToDo, null, null);
        }

        // The before-state is captured ahead of running, because afterwards it would already show
        // the changes.
        var before = TuneUpReport.Before(plan.Plan);
        // Preconditions asks for a restore point, so if Windows cannot make one the outcome can
        // carry no applied changes.
        var outcome = await runner.RunAsync(plan.Plan, Preconditions, null, cancellationToken).ConfigureAwait(false);

        MachineState? after = null;
        // The after-state is only measured when something was applied; otherwise it would match
        // the before-state.
        if (outcome.ChangesApplied > 0)
        {
            try
            {
                // Cancellation here costs only the after-state; a later cancellation still ends
                // the run through the caller.
                after = await TuneUpReport.AfterAsync(_session, null, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The report is still written, just without the after-state.
            }
        }

        var summary = AutopilotWording.Summary(outcome);
        string? reportFile = null;

        // A report and History lines are written only when something changed or the run did not
        // succeed, so a quiet run leaves no trace.
        if (outcome.ChangesApplied > 0 || !outcome.Succeeded)
        {
            try
            {
                // The report is retitled with a record copy, so nothing else about the built
                // report changes.
                var report = TuneUpReport.Build(
                    plan.Plan, outcome, before, after, startedAt, DateTimeOffset.Now, log.FilePath, false)
                    with { Title = "Autopilot report" };
                reportFile = HtmlReportWriter.Save(report, log, null);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // A failed save leaves reportFile null, and the History line is still written,
                // just without a link.
                log.Warning("The Autopilot report could not be saved.", "report", ex.Message);
            }

            foreach (var entry in AutopilotHistory.Entries(outcome, summary, reportFile, DateTimeOffset.Now))
            {
                _history.Append(entry);
            }
        }

        // Only a run that both stopped early and applied nothing counts as unsuccessful; a failure
        // after some changes still returns true.
        return new AutopilotRunResult(
            !(outcome.ChangesApplied == 0 && outcome.StoppedEarly),
            outcome.ChangesApplied,
            outcome.BytesReclaimed,
            summary,
            AutopilotWording.Notification(outcome),
            reportFile);
    }
}

/// <summary>
/// What the scheduled Autopilot run decides it may change.
/// </summary>
/// <remarks>
/// <para>
/// This is the whole of what Autopilot is allowed to do, and it is deliberately small. It comes out as
/// <b>fewer</b> checkboxes, never more, compared with what <see cref="TuneUpRunner"/> suggests.
/// </para>
/// <para>
/// Keeping this narrower here, rather than leaving it to the UI, is what makes it trustworthy: the background
/// task calls straight through this without a person having looked at anything. Autopilot skips any module
/// that is not eligible for an unattended run, and then only keeps the changes those modules mark as the
/// safest kind.
/// </para>
/// </remarks>
public static class AutopilotPlanner
{
    /// <summary>
    /// Whether a planned change is one the scheduled run may perform.
    /// </summary>
    /// <remarks>
    /// A change qualifies only when the module is one whose work is safe to do unattended, the change is an
    /// ordinary one, its risk is the conservative tier, and it is not flagged for a second confirmation. The
    /// change's own risk, when it declares one, takes the place of the module's.
    /// </remarks>
    /// <exception cref="ArgumentNullException"><paramref name="module" /> or <paramref name="change" /> is <see langword="null" />.</exception>
    public static bool IsAllowed(IToolModule module, PlannedChange change)
    {
        ArgumentNullException.ThrowIfNull(module);
        ArgumentNullException.ThrowIfNull(change);
        // The change's own Risk, when set, overrides the module's, so a module marked Conservative
        // can still be refused for one riskier change.
        return TuneUpRunner.IsEligible(module)
            && change.Kind != ChangeKind.NeedsAttention
            && (change.Risk ?? module.RiskLevel) == RiskLevel.Conservative
            && change.SecondConfirmation is null;
    }

    /// <summary>
    /// Takes a planned tune-up down to what Autopilot is allowed to do unattended.
    /// </summary>
    /// <param name="plan">What Brightfix would do if you asked it.</param>
    /// <returns>The filtered plan, and how many suggestions were left out rather than done.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="plan" /> is <see langword="null" />.</exception>
    public static AutopilotPlan Filter(TuneUpPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        var leftOut = 0;
        var steps = new List<TuneUpStep>();
        foreach (var step in plan.Steps)
        {
            // A module that is not eligible is dropped from the plan entirely, and all of its
            // selected changes count towards leftOut.
            if (!TuneUpRunner.IsEligible(step.Module))
            {
                leftOut += step.SelectedChanges; // Counted as left out.
                continue;
            }

            // A module is either taken as a step or kept out of the unattended run entirely. Within a module
            // that is taken, any selected change Autopilot may not do is unticked, so this only ever un-ticks.
            foreach (var change in step.Analysis.Changes)
            {
                // NeedsAttention changes are skipped here, so they are never unticked and never
                // counted as left out.
                if (change.Selected && change.Kind != ChangeKind.NeedsAttention && !IsAllowed(step.Module, change))
                {
                    change.Selected = false;
                    leftOut++;
                }
            }

            // An eligible step is kept even when every change in it was unticked; whether anything
            // is left to do is for Plan.HasWork to say.
            steps.Add(step);
        }

        // Unavailable modules are carried over unchanged, so the report can still list them.
        return new AutopilotPlan(new TuneUpPlan(steps, plan.Unavailable), leftOut);
    }
}

/// <summary>
/// What <see cref="AutopilotPlanner" /> hands to the run, and how much it held back.
/// </summary>
/// <param name="Plan">What the run will do, with the risky and confirm-first changes unticked.</param>
/// <param name="LeftOut">
/// How many suggested changes were left unticked because they are riskier than Autopilot will do unattended.
/// Reported, so the result can say plainly that some things still wait for Brightfix.
/// </param>
public sealed record AutopilotPlan(TuneUpPlan Plan, int LeftOut)
{
    /// <summary>Whether anything will actually run.</summary>
    public bool HasWork => Plan.HasWork;
}
