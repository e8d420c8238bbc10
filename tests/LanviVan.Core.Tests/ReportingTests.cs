/*
 * Checks how a tune-up report credits a run and how it is written out as HTML, using a
 * temp-cleanup plan and outcome that both claim 2 GB freed. TempCleanupRun supplies the plan and
 * the outcome. Health supplies five findings that differ only in free space, and MachineState.From
 * pairs them with free and total bytes for the states before and after. TuneUpReport.Build joins
 * all of these into one report, which HtmlReportWriter turns into a headline, a rendered page or a
 * saved file. Saving uses the Log and Folder that TempFolderTest provides.
 */
using LanviVan.Core.Abstractions;
using LanviVan.Core.Logging;
using LanviVan.Core.Reporting;

namespace LanviVan.Core.Tests;

/// <summary>The tune-up report: what it credits to the run, and the HTML file it writes.</summary>
public sealed class ReportingTests : TempFolderTest
{
    /// <summary>
    /// Binary gigabyte: 2 * GB is the amount the headline is expected to print as "2 GB".
    /// </summary>
    private const long GB = 1024L * 1024 * 1024;
    /// <summary>
    /// One fixed start time shared by every report, so saving the same report twice competes for
    /// one file name.
    /// </summary>
    private static readonly DateTimeOffset Started = new(2026, 3, 4, 10, 0, 0, TimeSpan.Zero);

    private static Finding Found(string key, FindingSeverity severity) =>
        new() { Key = key, Label = key, Value = severity.ToString(), Severity = severity };

    /// <summary>
    /// Only disk.free varies and the other four findings stay Ok, so any score change between
    /// before and after comes from free space alone.
    /// </summary>
    private static List<Finding> Health(FindingSeverity freeSpace) =>
    [
        Found("av.protection", FindingSeverity.Ok),
        Found("fw.public", FindingSeverity.Ok),
        Found("wu.service", FindingSeverity.Ok),
        Found("disk.health", FindingSeverity.Ok),
        Found("disk.free", freeSpace),
    ];

    /// <summary>
    /// The plan and outcome agree with each other: one temp-cleanup step and one successful result,
    /// each reclaiming 2 GB, plus a created restore point. The name parameter lets a test put
    /// markup into the tool name.
    /// </summary>
    private static (TuneUpPlan Plan, TuneUpOutcome Outcome) TempCleanupRun(string name = "Temporary files")
    {
        var analysis = new AnalysisResult
        {
            ModuleId = "temp-cleanup",
            Changes = [new PlannedChange { Kind = ChangeKind.DeleteFile, Description = "Clear temp", BytesReclaimed = 2 * GB }],
        };
        var plan = new TuneUpPlan([new TuneUpStep(new NamedTool("temp-cleanup", name), analysis)], []);
        var result = new ExecutionResult { ModuleId = "temp-cleanup", Succeeded = true, Summary = "Cleared.", ChangesApplied = 1, BytesReclaimed = 2 * GB };
        var outcome = new TuneUpOutcome([new TuneUpModuleOutcome("temp-cleanup", name, result)],
            new RestorePointResult(RestorePointOutcome.Created, "A restore point was made."), StoppedEarly: false, "Done.");
        return (plan, outcome);
    }

    [Fact]
    public void TuneUpReportCreditsTheSpaceItFreedAndIsSaved()
    {
        var (plan, outcome) = TempCleanupRun();
        // Free space rises from 10 GB to 12 GB, the same 2 GB the run freed. disk.free is
        // therefore credited as MoreFreeSpace, and the score goes from 95 to 100.
        var before = MachineState.From(Health(FindingSeverity.Warning), Started, 10 * GB, 100 * GB);
        var after = MachineState.From(Health(FindingSeverity.Ok), Started.AddMinutes(5), 12 * GB, 100 * GB);

        var report = TuneUpReport.Build(plan, outcome, before, after, Started, Started.AddMinutes(5), "log.txt");

        Assert.Equal(ItemOutcome.MoreFreeSpace, Assert.Single(report.Items, i => i.Key == "disk.free").Outcome);
        Assert.Equal("Freed 2 GB. Health score 95 before, 100 after. The difference is the free space this run made.",
            HtmlReportWriter.Headline(report));

        // Saving twice must not overwrite: the second file gets a -2 suffix. Each save is logged
        // as an Action entry whose Result holds the path.
        var first = HtmlReportWriter.Save(report, Log, Folder);
        var second = HtmlReportWriter.Save(report, Log, Folder);
        Assert.NotEqual(first, second);
        Assert.EndsWith("-2.html", second);
        var html = File.ReadAllText(first);
        Assert.Contains("Tune Up report", html);
        Assert.Contains("Content-Security-Policy", html);
        Assert.Contains(Log.Entries, e => e.Level == LogLevel.Action && e.Result!.Contains(first));
    }

    [Fact]
    public void SpaceThatRoseMoreThanTheRunFreedIsNotCredited()
    {
        var (plan, outcome) = TempCleanupRun();
        var before = MachineState.From(Health(FindingSeverity.Warning), Started, 10 * GB, 100 * GB);
        // Free space rises by 30 GB while the run freed only 2 GB, so the rise is put down to
        // something other than the run.
        var after = MachineState.From(Health(FindingSeverity.Ok), Started.AddMinutes(5), 40 * GB, 100 * GB);

        var report = TuneUpReport.Build(plan, outcome, before, after, Started, Started.AddMinutes(5), "log.txt");

        Assert.Equal(ItemOutcome.ChangedOnItsOwn, Assert.Single(report.Items, i => i.Key == "disk.free").Outcome);
    }

    [Fact]
    public void PreviewAndMissingChecksAreSaidPlainly()
    {
        var (plan, outcome) = TempCleanupRun("<b>Temp</b>");
        // No findings and null free and total bytes stand for a machine that was never checked.
        var notChecked = MachineState.From([], Started, null, null);

        // A preview has no after state. The report counts planned changes instead, which is one
        // here.
        var preview = TuneUpReport.Build(plan, outcome, notChecked, null, Started, Started, "log.txt", preview: true);

        Assert.True(preview.IsPreview);
        Assert.Equal(1, preview.Preview!.Changes);
        Assert.Contains("Health Check did not run before this run", HtmlReportWriter.Headline(preview));
        var html = HtmlReportWriter.Render(preview);
        Assert.Contains("Tune Up preview", html);
        // The tool name carries markup, which must appear only in escaped form and never as live
        // tags.
        Assert.DoesNotContain("<b>Temp</b>", html);
        Assert.Contains("&lt;b&gt;Temp&lt;/b&gt;", html);
    }
}
