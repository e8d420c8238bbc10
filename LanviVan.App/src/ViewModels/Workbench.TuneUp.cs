using LanviVan.App.Services;
using LanviVan.Core;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Background;
using LanviVan.Core.History;
using LanviVan.Core.Jobs;
using LanviVan.Core.Platform;
using LanviVan.Core.Progress;
using LanviVan.Core.Reporting;

namespace LanviVan.App.ViewModels;

public sealed partial class Workbench
{
    const string TuneUpId = "tune-up";
    const string TuneUpName = "Tune Up";

    /// <summary>
    /// The Tune Up, and Autopilot run from the Plus page: plans with <see cref="TuneUpRunner"/>,
    /// asks, runs every step behind one restore point, checks again, writes the report and
    /// records History. Autopilot takes the same path with the plan narrowed by
    /// <see cref="AutopilotPlanner"/> to what it may do unattended.
    /// </summary>
    /// <returns>
    /// What the run did, in the shape the scheduled run reports, or null when nothing ran because
    /// something else was running, the question was answered no, or planning was stopped.
    /// </returns>
    public async Task<AutopilotRunResult?> RunPlannedAsync(bool autopilot)
    {
        // One planned run at a time: the question of one may be open while nothing is busy.
        if (IsBusy || IsTuneWorking) return null;

        var name = autopilot ? AutopilotWording.Name : TuneUpName;
        var runner = new TuneUpRunner(_session);
        // Taken before planning, so the report's time span covers the planning as well.
        var startedAt = DateTimeOffset.Now;
        LastRunWasAutopilot = autopilot;

        // Working out the plan is the first half of asking: the card shows the run as under way
        // from here until the answer.
        TuneState = TuneUpState.Asking;
        TuneUpPlan plan;
        using (var planning = new CancellationTokenSource())
        {
            try
            {
                Begin(null, planning, autopilot ? "Autopilot is checking what it may tidy up" : "Checking what a Tune Up would do",
                    Step(TuneUpRunner.CheckPhaseKey));
                plan = await runner.PlanAsync(CreateProgress(), planning.Token);
                _measureRun = true;
            }
            catch (OperationCanceledException)
            {
                TuneState = TuneUpState.Idle;
                _dialogs.Notify($"The {name} was stopped before anything changed.", NoticeTone.Info);
                return null;
            }
            finally { End(); }
        }

        // Autopilot only ever unticks: riskier and confirm-first changes wait for the person.
        var leftOut = 0;
        if (autopilot)
        {
            var narrowed = AutopilotPlanner.Filter(plan);
            plan = narrowed.Plan;
            leftOut = narrowed.LeftOut;
        }

        if (!plan.HasWork)
        {
            var nothing = autopilot ? AutopilotWording.NothingToDo : "Everything looks tidy already. Nothing needed changing.";
            ShowTuneResult(nothing, "Good", reportPath: null);
            return new AutopilotRunResult(true, 0, 0, nothing, null, null);
        }

        var doing = plan.Steps.Where(s => s.SelectedChanges > 0).ToList();
        if (!await _dialogs.ConfirmAsync(PlanQuestion(name, autopilot, plan, doing, leftOut)))
        {
            TuneState = TuneUpState.Idle;
            return null;
        }

        var preconditions = autopilot
            ? AutopilotExecutor.Preconditions
            : new ExecutePreconditions(RestorePointRequired: true, ProceedWithoutRestorePoint: false, RestorePointDescription: $"{AppInfo.Name} before Tune Up");
        if (RestoreWarning)
        {
            if (!await ConfirmWithoutRestorePointAsync("Continue without a restore point"))
            {
                TuneState = TuneUpState.Idle;
                return null;
            }
            preconditions = preconditions with { ProceedWithoutRestorePoint = true };
        }

        // Something else may have started while the questions were open.
        if (IsBusy)
        {
            TuneState = TuneUpState.Idle;
            return null;
        }

        TuneState = TuneUpState.Running;
        // The before reading and the history lines are taken before anything runs: afterwards
        // both would already show the changes.
        var before = TuneUpReport.Before(plan);
        var lines = doing.ToDictionary(s => s.Module.Id, s => JobRunLines.From(s.Analysis.Changes.Where(c => c.Selected)), StringComparer.OrdinalIgnoreCase);

        var steps = new List<(string Key, int Units)>();
        if (_session.WillCreateRestorePoint(preconditions)) steps.Add(Step("restore-point"));
        foreach (var step in doing) steps.Add(Step(PhaseKeys.Execute(step.Module.Id), step.SelectedChanges));
        foreach (var step in doing) steps.Add(Step(PhaseKeys.Analyze(step.Module.Id), 1));

        using var cts = new CancellationTokenSource();
        TuneUpOutcome outcome;
        MachineState? after = null;
        try
        {
            Begin(null, cts, $"Running the {name}", [.. steps]);
            try
            {
                outcome = await runner.RunAsync(plan, preconditions, CreateProgress(), cts.Token);
            }
            catch (OperationCanceledException)
            {
                // A tool that throws on the stop leaves no outcome to report, only the History its
                // own session records.
                var stopped = $"The {name} was stopped part way. Anything already changed stays changed. Check again to see where things stand.";
                ShowTuneResult(stopped, "Warning", reportPath: null);
                _ = LoadHistoryAsync();
                return new AutopilotRunResult(false, 0, 0, stopped, null, null);
            }

            foreach (var ran in outcome.Outcomes)
            {
                if (Find(ran.ModuleId) is not { } row) continue;
                row.LastUndoToken = ran.Result.Undo;
                row.LastUndoFile = ran.UndoFile;
            }

            // A run that stopped because Windows would not make a restore point made no change;
            // from now on every run asks first.
            if (outcome.StoppedEarly && outcome.ChangesApplied == 0 && outcome.RestorePoint is { IsSuccess: false } failed)
                NoteRestorePointFailed(failed.Message);

            if (outcome.ChangesApplied > 0)
            {
                // The tools that changed something are checked again, so their pages and the score
                // show the machine as it is now, and the report's after reading comes from the
                // same check.
                foreach (var id in outcome.Outcomes.Where(o => o.Result.ChangesApplied > 0).Select(o => o.ModuleId)
                             .Append(HealthCheckId).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    if (Find(id) is { } row) await RecheckAfterRunAsync(row, cts.Token);
                }
                after = Find(HealthCheckId)?.Analysis is { } health ? TuneUpReport.After(health) : null;
            }

            _measureRun = outcome.Succeeded;
        }
        finally
        {
            End();
            RefreshDrive();
        }

        var summary = autopilot ? AutopilotWording.Summary(outcome) : outcome.Summary;
        if (autopilot && leftOut > 0)
            summary += $" {Words.Count(leftOut, "suggested change was", "suggested changes were")} left for you to decide.";

        // A quiet Autopilot run leaves no trace, as the scheduled one does; a Tune Up the person
        // asked for always gets its report.
        var record = !autopilot || outcome.ChangesApplied > 0 || !outcome.Succeeded;
        var reportPath = record ? SaveTuneUpReport(plan, outcome, before, after, startedAt, autopilot) : null;
        if (record) RecordTuneUp(outcome, summary, reportPath, autopilot, lines);

        ShowTuneResult(summary, outcome.Succeeded ? "Good" : "Warning", reportPath);
        if (outcome.RestorePoint is { IsSuccess: true }) _ = RefreshRestorePointAsync();
        await LoadHistoryAsync();

        return new AutopilotRunResult(
            !(outcome.ChangesApplied == 0 && outcome.StoppedEarly),
            outcome.ChangesApplied,
            outcome.BytesReclaimed,
            summary,
            autopilot ? AutopilotWording.Notification(outcome) : null,
            reportPath);
    }

    /// <summary>The one question before the run: what it will do, tool by tool.</summary>
    static DialogRequest PlanQuestion(string name, bool autopilot, TuneUpPlan plan, IReadOnlyList<TuneUpStep> doing, int leftOut)
    {
        var paragraphs = new List<string>
        {
            $"{Words.Count(plan.TotalChanges, "safe change", "safe changes")} across {Words.Count(doing.Count, "tool", "tools")}. A restore point is made first, and History lists what each tool did.",
        };
        if (leftOut > 0)
            paragraphs.Add($"{Words.Count(leftOut, "riskier suggestion is", "riskier suggestions are")} left out. Those are for you to decide on each tool's page.");
        if (plan.Unavailable.Count > 0)
            paragraphs.Add("Not included: " + string.Join("; ", plan.Unavailable));

        return new DialogRequest
        {
            Title = plan.TotalBytes > 0 ? $"Run the {name} and clear {ByteSize.Format(plan.TotalBytes)}?" : $"Run the {name}?",
            Paragraphs = paragraphs,
            Items = doing.Select(s => new DialogItem(s.Module.Name, s.BytesReclaimable > 0
                ? $"{ByteSize.Format(s.BytesReclaimable)} to clear"
                : Words.Count(s.SelectedChanges, "change", "changes"))).ToList(),
            ConfirmText = autopilot ? "Run Autopilot now" : "Run Tune Up",
        };
    }

    string? SaveTuneUpReport(TuneUpPlan plan, TuneUpOutcome outcome, MachineState before, MachineState? after, DateTimeOffset startedAt, bool autopilot)
    {
        try
        {
            var report = TuneUpReport.Build(plan, outcome, before, after, startedAt, DateTimeOffset.Now, _session.Logger.FilePath);
            if (autopilot) report = report with { Title = "Autopilot report" };
            return HtmlReportWriter.Save(report, _session.Logger);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // A failed save costs only the link; the History lines are still written.
            _session.Logger.Warning("The Tune Up report could not be saved.", "report", ex.Message);
            return null;
        }
    }

    /// <summary>One History line per tool that changed something or left an undo, then the run's own line with the report.</summary>
    void RecordTuneUp(TuneUpOutcome outcome, string summary, string? reportPath, bool autopilot, IReadOnlyDictionary<string, IReadOnlyList<string>> lines)
    {
        var now = DateTimeOffset.Now;
        if (autopilot)
        {
            foreach (var entry in AutopilotHistory.Entries(outcome, summary, reportPath, now))
                AppendHistory(entry, lines.GetValueOrDefault(entry.ModuleId));
            return;
        }

        foreach (var ran in outcome.Outcomes.Where(o => o.Result.ChangesApplied > 0 || o.Result.Undo is not null))
        {
            if (Find(ran.ModuleId) is { } row)
                row.LastRunHistoryId = RecordRun(row, ran.Result, ran.UndoFile, lines.GetValueOrDefault(ran.ModuleId) ?? []);
        }

        AppendHistory(new HistoryEntry
        {
            Id = RunHistory.NewId(),
            When = now,
            Kind = HistoryKind.TuneUp,
            ModuleId = TuneUpId,
            Title = TuneUpName,
            Summary = summary,
            Succeeded = outcome.Succeeded,
            BytesReclaimed = outcome.BytesReclaimed,
            ReportFile = reportPath
        });
    }

    void ShowTuneResult(string text, string tone, string? reportPath)
    {
        TuneResultText = text;
        TuneResultTone = tone;
        LastReportPath = reportPath;
        TuneState = TuneUpState.Done;
    }
}
