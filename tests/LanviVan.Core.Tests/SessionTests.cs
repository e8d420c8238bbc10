using System.Globalization;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Logging;
using LanviVan.Core.Portable;

namespace LanviVan.Core.Tests;

public sealed class SessionTests : TempFolderTest
{
    private static readonly DateTimeOffset At = new(2026, 3, 4, 10, 0, 0, TimeSpan.Zero);

    [Fact]
    public void RegistryHoldsEveryToolOnceAndTheTuneUpTakesOnlyLowRiskVolunteers()
    {
        var all = ModuleRegistry.CreateAll();

        Assert.Equal(39, all.Count);
        Assert.Equal(all.Count, all.Select(m => m.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count());
        Assert.Contains(all, m => m.Id == "system-cleanup");
        Assert.Contains(all, m => m.Id == "slow-pc-check");
        Assert.All(ModuleRegistry.TuneUpModules(), m => Assert.True(m.IncludeInTuneUp && m.RiskLevel == RiskLevel.Low));
        Assert.Contains(ModuleRegistry.TuneUpModules(), m => m.Id == "temp-cleanup");
        Assert.DoesNotContain(ModuleRegistry.TuneUpModules(), m => m.Id == "deep-cleanup");
    }

    [Fact]
    public void ActionLogLineKeepsCommandExitCodeAndIndentsResultLines()
    {
        var entry = new LogEntry
        {
            TimestampLocal = new DateTimeOffset(2024, 1, 2, 3, 4, 5, TimeSpan.Zero),
            Level = LogLevel.Action,
            Message = "Ran reg.exe",
            ModuleId = "startup-manager",
            Command = "reg export x y /y",
            ExitCode = 0,
            Result = "line one" + Environment.NewLine + "line two"
        };

        var text = entry.ToLogLine();

        Assert.StartsWith("2024-01-02 03:04:05.000 +00:00 | ACTION  | startup-manager | Ran reg.exe", text);
        Assert.Contains("    command: reg export x y /y", text);
        Assert.Contains("    exit code: 0", text);
        Assert.Contains(Environment.NewLine + "        line two", text);
    }

    // An unhandled error is saved as a crash report; a second crash in the same second keeps the
    // first report, and a folder that cannot be made gives no report rather than a second error.
    [Fact]
    public void ACrashIsSavedWithoutOverwritingAnEarlierReport()
    {
        var first = CrashReport.Save(Folder, new InvalidOperationException("first failure"), "startup", "1.2.3", At);
        var second = CrashReport.Save(Folder, new InvalidOperationException("second failure"), "startup", "1.2.3", At);

        Assert.EndsWith("crash-20260304-100000.txt", first);
        Assert.EndsWith("crash-20260304-100000-2.txt", second);
        Assert.Contains("first failure", File.ReadAllText(first!));
        Assert.Contains("Where: startup", File.ReadAllText(second!));
        Assert.Null(CrashReport.Save(Path.Combine(Folder, "test.log"), null, "startup", "1.2.3", At));
    }

    // The portable copy: temp files go on exit, and the exit summary says what the session
    // left on this PC: the restore point and a booked disk check.
    [Fact]
    public void OnExitTempFilesGoAndThePortableSummarySaysWhatWasLeft()
    {
        var temps = new TempFileTracker(Folder);
        var report = temps.NewPath("report", ".html");
        File.WriteAllText(report, "<html/>");
        var ledger = new SessionLedger();
        ledger.RestorePointMade(" ", At);
        ledger.Ran("repair-disk-check", "Disk Check",
            new ExecutionResult { ModuleId = "repair-disk-check", Succeeded = true, Summary = "Booked a check.", ChangesApplied = 1 }, At);
        var root = new DataRootInfo { Mode = DataRootMode.Portable, Root = Folder, MachineRoot = Folder, ExeFolder = Folder };

        var records = temps.CleanUp();
        var summary = PortableExitSummaryBuilder.Build(root, ledger.RestorePoints, ledger.Runs, 0, "", records, CultureInfo.InvariantCulture);

        Assert.False(File.Exists(report));
        Assert.Equal(new TempFileRecord(report, Existed: true, Removed: true), Assert.Single(records));
        Assert.Equal(["Restore point", "Disk Check", "Disk check", Path.GetFileName(report)], summary.Items.Select(i => i.Name));
        Assert.StartsWith($"\"{AppInfo.Name}\", made at", summary.Items[0].Note);
        Assert.Equal("Nothing else was saved on this PC. The temporary files it made are gone.", summary.Paragraphs[1]);
        Assert.Empty(summary.LeftoverTempFiles);
    }

    // L1: the session checks every run against the licence it is handed. With no licence and no
    // trial a technician tool is refused before it runs; a run the user stops reports as stopped.
    [Fact]
    public async Task SessionRefusesTechnicianToolsWithoutALicenceAndReportsAStoppedRun()
    {
        using var session = new ToolkitSession(Log);
        session.EditionAccess = () => Licensing.TechnicianAccess.Fresh(new DateOnly(2026, 1, 1));
        var analysis = new AnalysisResult { ModuleId = "tidy" };

        var refused = await session.ExecuteAsync(new TidyTool(RiskLevel.Low, ToolCategory.Diagnostics, stops: true), analysis, new ExecutePreconditions());
        var stopped = await session.ExecuteAsync(new TidyTool(RiskLevel.Low, stops: true), analysis, new ExecutePreconditions());

        Assert.False(refused.Result.Succeeded);
        Assert.False(refused.Result.WasCancelled);
        Assert.True(stopped.Result.WasCancelled);
        Assert.Null(stopped.RestorePoint);
    }

    // Tune Up: a plan holding a tool that may not run alone runs nothing; an eligible plan runs each
    // tool's ticked changes through the session.
    [Fact]
    public async Task TuneUpRefusesAnIneligibleToolAndRunsTheTickedChangesOfTheRest()
    {
        using var session = new ToolkitSession(Log);
        var runner = new TuneUpRunner(session);
        var analysis = new AnalysisResult
        {
            ModuleId = "tidy",
            Changes = [new PlannedChange { Kind = ChangeKind.DeleteFile, Target = "a.tmp", BytesReclaimed = 10 }]
        };
        var noRestorePoint = new ExecutePreconditions(RestorePointRequired: false);

        var refused = await runner.RunAsync(
            new TuneUpPlan([new TuneUpStep(new TidyTool(RiskLevel.Medium), analysis)], []), noRestorePoint);
        var ran = await runner.RunAsync(
            new TuneUpPlan([new TuneUpStep(new TidyTool(RiskLevel.Low), analysis)], []), noRestorePoint);

        Assert.True(refused.StoppedEarly);
        Assert.Empty(refused.Outcomes);
        Assert.False(ran.StoppedEarly);
        Assert.Equal(10, Assert.Single(ran.Outcomes).Result.BytesReclaimed);
    }

    /// <summary>A tool that applies whatever is ticked, or that the user stops while it applies.</summary>
    private sealed class TidyTool(RiskLevel risk, ToolCategory category = ToolCategory.Cleanup, bool stops = false) : IToolModule
    {
        public string Id => "tidy";
        public string Name => "Tidy";
        public ToolCategory Category => category;
        public string Description => Name;
        public RiskLevel RiskLevel => risk;
        public bool IncludeInTuneUp => true;
        public bool SupportsUndo => false;

        public bool IsAvailable(out string? unavailableReason)
        {
            unavailableReason = null;
            return true;
        }

        public Task<AnalysisResult> AnalyzeAsync(ModuleContext context, CancellationToken cancellationToken) =>
            Task.FromResult(new AnalysisResult { ModuleId = Id });

        public Task<ExecutionResult> ExecuteAsync(ModuleContext context, AnalysisResult analysis, CancellationToken cancellationToken)
        {
            if (stops)
                throw new OperationCanceledException();
            var ticked = analysis.Changes.Where(c => c.Selected).ToList();
            return Task.FromResult(new ExecutionResult
            {
                ModuleId = Id,
                Succeeded = true,
                ChangesApplied = ticked.Count,
                BytesReclaimed = ticked.Sum(c => c.BytesReclaimed)
            });
        }

        public Task<ExecutionResult> UndoAsync(ModuleContext context, UndoToken token, CancellationToken cancellationToken) =>
            throw new InvalidOperationException("Nothing to undo.");
    }
}
