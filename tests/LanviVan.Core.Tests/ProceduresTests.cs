/*
 * Tests saved procedures from storage to outcome. ProcedureStore keeps user procedures as JSON
 * files listed after the built-ins. ChangeSelector decides which planned changes a step ticks.
 * ProcedureRunner first builds a plan from a procedure with PlanAsync and then runs that plan with
 * RunAsync to get one outcome per step. ScriptedHost stands in for the app: it answers each
 * module's analysis from a dictionary of factories and records the descriptions of the changes it
 * is asked to execute, so tests see exactly what was ticked. A scripted analysis that returns
 * RestartSentence as its BlockedReason is what drives the NeedsRestart statuses.
 */
using LanviVan.Core.Abstractions;
using LanviVan.Core.Procedures;

namespace LanviVan.Core.Tests;

/// <summary>Procedures: the store, which changes a step ticks, and how a plan runs to an outcome.</summary>
public sealed class ProceduresTests : TempFolderTest
{
    /// <summary>
    /// Wording that ProcedureRunner recognises as waiting for a restart; a scripted analysis
    /// returns it to stand in for the restart gate.
    /// </summary>
    private const string RestartSentence = "Windows is waiting for a restart to finish updating. Restart first, then run this again.";

    /// <summary>
    /// Each test gets its own store folder under the test's temp folder, with access restriction
    /// turned off.
    /// </summary>
    private ProcedureStore Store() => new(Path.Combine(Folder, "Procedures"), Log, restrictAccess: false);

    /// <summary>
    /// A minimal valid user procedure: a fresh id, a name and one temp-cleanup step.
    /// </summary>
    private static Procedure Mine(string name = "Weekly") => new()
    {
        Id = ProcedureStore.NewId(),
        Name = name,
        Steps = [new ProcedureStep { ModuleId = "temp-cleanup" }],
    };

    [Fact]
    public void StoreSavesCopiesAndDeletesAfterTheBuiltIns()
    {
        var store = Store();
        // Save trims the name and returns the stored procedure, so the returned value carries the
        // trimmed name.
        var saved = store.Save(Mine("  Weekly  "));
        Assert.Equal("Weekly", saved.Name);

        // CopyOf gives a non-built-in id and picks a name not in the given list: the first copy is
        // "(copy)", and once that is saved the next becomes "(copy 2)".
        var copy = ProcedureStore.CopyOf(BuiltInProcedures.All[0], store.LoadAll().Select(p => p.Name));
        Assert.False(copy.IsBuiltIn);
        Assert.False(BuiltInProcedures.IsBuiltInId(copy.Id));
        Assert.Equal("Quick check (copy)", copy.Name);
        store.Save(copy);
        Assert.Equal("Quick check (copy 2)", ProcedureStore.CopyOf(BuiltInProcedures.All[0], store.LoadAll().Select(p => p.Name)).Name);

        var all = store.LoadAll();
        // LoadAll lists the built-ins first, in their own order, then user procedures, not in save
        // order: the copy was saved after "Weekly" yet comes first.
        Assert.Equal(BuiltInProcedures.All.Select(p => p.Id), all.Take(BuiltInProcedures.All.Count).Select(p => p.Id));
        Assert.All(all.Take(BuiltInProcedures.All.Count), p => Assert.True(p.IsBuiltIn));
        Assert.Equal(["Quick check (copy)", "Weekly"], all.Skip(BuiltInProcedures.All.Count).Select(p => p.Name));
        Assert.All(all.Skip(BuiltInProcedures.All.Count), p => Assert.False(p.IsBuiltIn));

        store.Delete(saved.Id);
        Assert.DoesNotContain(store.LoadAll(), p => p.Id == saved.Id);
    }

    [Fact]
    public void BuiltInIdsCannotBeSavedOverOrDeleted()
    {
        var store = Store();
        var quick = BuiltInProcedures.All[0];

        // A built-in id is refused by Save even under a new name, and by Delete.
        Assert.Throws<ProcedureException>(() => store.Save(quick with { Name = "Changed" }));
        Assert.Throws<ProcedureException>(() => store.Delete(quick.Id));

        // A file that names a built-in id is not believed, whatever it says.
        Directory.CreateDirectory(store.Folder);
        // A file reusing a built-in's id with different steps is ignored: the count stays at the
        // built-ins and the first built-in keeps its own steps.
        File.WriteAllText(Path.Combine(store.Folder, "planted.json"),
            $$"""{ "Format": 1, "Id": "{{quick.Id}}", "Name": "Quick check", "Steps": [ { "ModuleId": "deep-cleanup" } ] }""");
        Assert.Equal(BuiltInProcedures.All.Count, store.LoadAll().Count);
        Assert.Equal(quick.Steps.Count, store.LoadAll()[0].Steps.Count);
    }

    [Fact]
    public void IncompleteProceduresAndUnreadableFilesAreRefused()
    {
        var store = Store();

        // A blank name, an empty step list and an id containing path characters are each refused
        // with ProcedureException instead of being written.
        Assert.Throws<ProcedureException>(() => store.Save(Mine(" ")));
        Assert.Throws<ProcedureException>(() => store.Save(Mine() with { Steps = [] }));
        Assert.Throws<ProcedureException>(() => store.Save(Mine() with { Id = "../escape" }));

        Directory.CreateDirectory(store.Folder);
        // Malformed JSON and a file with a newer Format number are both skipped on load without
        // throwing.
        File.WriteAllText(Path.Combine(store.Folder, "broken.json"), "{ nope");
        File.WriteAllText(Path.Combine(store.Folder, "newer.json"),
            """{ "Format": 99, "Id": "abc", "Name": "From the future", "Steps": [ { "ModuleId": "temp-cleanup" } ] }""");
        Assert.Equal(BuiltInProcedures.All.Count, store.LoadAll().Count);
    }

    [Fact]
    public void SavedStepsComeBackAsWritten()
    {
        var store = Store();
        var step = new ProcedureStep
        {
            ModuleId = "defender-scan",
            Selection = ChangeSelection.Matching,
            Match = ["quick scan"],
            MatchKind = ChangeKind.ProcessCommand,
            OnFailure = StepFailure.Stop,
        };
        // Every optional field of the step is set, so the round trip covers the selection, the
        // match list, the match kind and the failure rule.
        var saved = store.Save(Mine() with { Steps = [step] });

        var back = Assert.Single(store.LoadAll(), p => p.Id == saved.Id).Steps.Single();
        Assert.Equal((step.Selection, step.MatchKind, step.OnFailure), (back.Selection, back.MatchKind, back.OnFailure));
        Assert.Equal(step.Match, back.Match);
        // Enums are written by name, so the file holds "Matching" rather than a number.
        Assert.Contains("\"Matching\"", File.ReadAllText(Path.Combine(store.Folder, saved.Id + ".json")));
    }

    [Theory]
    [InlineData("Run a Quick Scan now", ChangeKind.ProcessCommand, null, true)]
    [InlineData("Update the virus definitions", ChangeKind.ProcessCommand, ChangeKind.ProcessCommand, true)]
    [InlineData("Turn off the scheduled scan", ChangeKind.ProcessCommand, null, false)]
    [InlineData("Run a quick scan", ChangeKind.ProcessCommand, ChangeKind.RegistryWrite, false)]
    [InlineData("Run a quick scan", ChangeKind.Info, null, false)]
    public void MatchingStepTicksOnlyTheChangesItNames(string description, ChangeKind kind, ChangeKind? matchKind, bool ticked)
    {
        // Uses the Defender scan's built-in match list; a set MatchKind must equal the change's
        // kind, an Info change is not ticked even when its text matches, and the match on
        // description ignores case.
        var step = new ProcedureStep
        {
            ModuleId = BuiltInProcedures.DefenderScan,
            Selection = ChangeSelection.Matching,
            Match = BuiltInProcedures.DefenderMatch,
            MatchKind = matchKind,
        };

        Assert.Equal(ticked, ChangeSelector.Ticks(step, new PlannedChange { Kind = kind, Description = description }, true, RiskLevel.Low));
    }

    [Fact]
    public void MatchingByIdentityTicksTheSameChangeOnAnotherDay()
    {
        // The two days' changes share kind and target and differ only in their description counts.
        var monday = new PlannedChange { Kind = ChangeKind.DeleteFile, Target = "temp", Description = "Remove 120 files (1.2 GB)" };
        var tuesday = new PlannedChange { Kind = ChangeKind.DeleteFile, Target = "temp", Description = "Remove 98 files (800 MB)" };
        // The match holds the identity of Monday's change, and it still matches Tuesday's change
        // whose description differs.
        var step = new ProcedureStep { ModuleId = "temp-cleanup", Selection = ChangeSelection.Matching, Match = [ChangeIdentity.Of(monday)] };

        Assert.True(ChangeSelector.Ticks(step, tuesday, false, RiskLevel.Low));
        // CheckOnly ticks nothing, even for a change that matches.
        Assert.False(ChangeSelector.Ticks(step with { Selection = ChangeSelection.CheckOnly }, tuesday, true, RiskLevel.Low));
    }

    [Fact]
    public async Task PlanAndRunGiveOneOutcomePerStep()
    {
        var host = new ScriptedHost
        {
            ["health-look"] = () => Analysis("health-look", new PlannedChange { Kind = ChangeKind.DeleteFile, Description = "Clear caches" }),
            ["defender-scan"] = () => Analysis("defender-scan",
                new PlannedChange { Kind = ChangeKind.ProcessCommand, Description = "Run a quick scan" },
                new PlannedChange { Kind = ChangeKind.ProcessCommand, Description = "Turn off cloud protection" }),
        };
        // Three steps: a check-only step, a Defender step matching by text, and a module id that
        // no registered tool provides.
        var procedure = Mine("After a scare") with
        {
            Steps =
            [
                new ProcedureStep { ModuleId = "health-look", Selection = ChangeSelection.CheckOnly },
                new ProcedureStep { ModuleId = "defender-scan", Selection = ChangeSelection.Matching, Match = BuiltInProcedures.DefenderMatch },
                new ProcedureStep { ModuleId = "not-in-this-version" },
            ],
        };
        // Only two tools are registered, so the third step has no module and plans as Missing.
        var runner = new ProcedureRunner(host, [new NamedTool("health-look"), new NamedTool("defender-scan")]);

        var plan = await runner.PlanAsync(procedure);
        Assert.Equal([StepPlanStatus.Checked, StepPlanStatus.Checked, StepPlanStatus.Missing], plan.Steps.Select(s => s.Status));
        // Only the quick scan is ticked: the check-only step ticks nothing and "Turn off cloud
        // protection" matches nothing in the Defender list.
        Assert.Equal(1, plan.TickedCount);

        var outcome = await runner.RunAsync(plan, new ExecutePreconditions());
        // The check-only step executes nothing, the Defender step executes its one ticked change,
        // and the missing step is Skipped.
        Assert.Equal([StepRunStatus.Checked, StepRunStatus.Done, StepRunStatus.Skipped], outcome.Steps.Select(s => s.Status));
        Assert.Equal(["Run a quick scan"], host.Executed);
        Assert.Equal(1, outcome.ChangesApplied);
        Assert.False(outcome.Succeeded);   // the missing tool's step did not finish

        // The same procedure cut down to its check-only step succeeds, which places the earlier
        // failure on the missing step.
        var checkOnly = await runner.RunAsync(await runner.PlanAsync(procedure with { Steps = procedure.Steps.Take(1).ToList() }), new ExecutePreconditions());
        Assert.True(checkOnly.Succeeded);
    }

    [Fact]
    public async Task AStepWaitingForARestartStopsAStopOnFailureProcedure()
    {
        var host = new ScriptedHost
        {
            ["repair-system-files"] = () => new AnalysisResult { ModuleId = "repair-system-files", BlockedReason = RestartSentence },
            ["temp-cleanup"] = () => Analysis("temp-cleanup", new PlannedChange { Kind = ChangeKind.DeleteFile, Description = "Clear temp", Suggested = true }),
        };
        // The first step stops the procedure on failure; the second step's only change is marked
        // suggested.
        var procedure = Mine() with
        {
            Steps =
            [
                new ProcedureStep { ModuleId = "repair-system-files", OnFailure = StepFailure.Stop },
                new ProcedureStep { ModuleId = "temp-cleanup" },
            ],
        };
        var runner = new ProcedureRunner(host, [new NamedTool("repair-system-files"), new NamedTool("temp-cleanup")]);

        var plan = await runner.PlanAsync(procedure);
        Assert.Equal(StepPlanStatus.NeedsRestart, plan.Steps[0].Status);

        var outcome = await runner.RunAsync(plan, new ExecutePreconditions());
        // The first step stops on failure, so the second is NotRun and its change never reaches
        // the host.
        Assert.Equal([StepRunStatus.NeedsRestart, StepRunStatus.NotRun], outcome.Steps.Select(s => s.Status));
        Assert.True(outcome.StoppedEarly);
        Assert.Empty(host.Executed);
    }

    /// <summary>
    /// Finished holds for a completed step, a check-only step and one with nothing left to do, and
    /// not for a step waiting for a restart, failed, skipped or not run.
    /// </summary>
    [Theory]
    [InlineData(StepRunStatus.Finished, true)]
    [InlineData(StepRunStatus.Checked, true)]
    [InlineData(StepRunStatus.NothingLeft, true)]
    [InlineData(StepRunStatus.NeedsRestart, false)]
    [InlineData(StepRunStatus.Failed, false)]
    [InlineData(StepRunStatus.Skipped, false)]
    [InlineData(StepRunStatus.NotRun, false)]
    public void CleanNoOpsCountAsFinished(StepRunStatus status, bool finished) =>
        Assert.Equal(finished, new ProcedureStepOutcome { Number = 1, ModuleId = "m", Name = "M", Status = status, Summary = "" }.Finished);

    /// <summary>
    /// Wraps the given changes in an analysis with a fixed summary.
    /// </summary>
    private static AnalysisResult Analysis(string id, params PlannedChange[] changes) =>
        new() { ModuleId = id, Summary = "Looked.", Changes = changes };

    /// <summary>Answers each check from a script and records which changes were run.</summary>
    private sealed class ScriptedHost : Dictionary<string, Func<AnalysisResult>>, IProcedureHost
    {
        /// <summary>
        /// Descriptions of the ticked changes passed to ExecuteAsync, in call order.
        /// </summary>
        public List<string> Executed { get; } = [];

        /// <summary>
        /// Messages passed to Log; the error flag is dropped.
        /// </summary>
        public List<string> Logged { get; } = [];

        /// <summary>
        /// The indexer throws KeyNotFoundException for a module id with no script, so each
        /// registered tool a plan analyses needs an entry.
        /// </summary>
        public Task<AnalysisResult> AnalyzeAsync(IToolModule module, CancellationToken cancellationToken) =>
            Task.FromResult(this[module.Id]());

        public Task<ExecuteOutcome> ExecuteAsync(IToolModule module, AnalysisResult analysis,
            ExecutePreconditions preconditions, CancellationToken cancellationToken)
        {
            // Only changes the runner marked Selected are recorded, and ChangesApplied is their
            // count.
            var ticked = analysis.Changes.Where(c => c.Selected).ToList();
            Executed.AddRange(ticked.Select(c => c.Description));
            var result = new ExecutionResult { ModuleId = module.Id, Succeeded = true, Summary = "Done.", ChangesApplied = ticked.Count };
            return Task.FromResult(new ExecuteOutcome(result, null, false));
        }

        public void Log(string message, bool isError = false) => Logged.Add(message);
    }
}
