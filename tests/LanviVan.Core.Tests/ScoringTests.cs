using LanviVan.Core.Abstractions;
using LanviVan.Core.Scoring;

namespace LanviVan.Core.Tests;

/// <summary>The health score and its band, from made-up findings.</summary>
public sealed class ScoringTests
{
    private static Finding Found(string key, FindingSeverity severity, string label = "") =>
        new() { Key = key, Label = label.Length > 0 ? label : key, Value = severity.ToString(), Severity = severity };

    /// <summary>Every core check answered, all fine.</summary>
    private static List<Finding> AllChecked() =>
    [
        Found("av.protection", FindingSeverity.Ok),
        Found("fw.public", FindingSeverity.Ok),
        Found("wu.service", FindingSeverity.Ok),
        Found("disk.health", FindingSeverity.Ok),
        Found("disk.free", FindingSeverity.Ok),
    ];

    [Fact]
    public void AllGoodIsHealthy()
    {
        var score = HealthScorer.Score(AllChecked());

        Assert.Equal((100, HealthBand.Healthy, "Healthy"), (score.Points, score.Band, score.BandLabel));
        Assert.True(score.IsComplete);
    }

    [Fact]
    public void ADecisiveProblemIsAtRisk()
    {
        var findings = AllChecked();
        findings[0] = Found("av.protection", FindingSeverity.Problem);

        var score = HealthScorer.Score(findings);

        Assert.Equal(60, score.Points);
        Assert.Equal(HealthBand.AtRisk, score.Band);
        Assert.Equal("At risk", score.BandLabel);
        Assert.StartsWith("Main thing to look at: av.protection", HealthScorer.Summarise(score));
    }

    [Fact]
    public void HousekeepingAloneNeverGoesBelowNeedsAttention()
    {
        var findings = AllChecked();
        findings.AddRange([Found("disk.free", FindingSeverity.Problem, "C:"), Found("restart.pending", FindingSeverity.Warning),
                           Found("win.image", FindingSeverity.Problem), Found("devices.problem.usb", FindingSeverity.Problem)]);

        var score = HealthScorer.Score(findings);

        // Upkeep is capped at 15 whatever it adds up to; devices at 2.
        Assert.Equal(100 - 15 - 2, score.Points);
        Assert.Equal(HealthBand.Fair, score.Band);
        Assert.Contains(score.Deductions, d => d.AlreadyCounted);
    }

    [Fact]
    public void AnUncheckedCoreAreaIsNotCalledHealthy()
    {
        var score = HealthScorer.Score(AllChecked().Where(f => f.Key != "disk.health"));

        Assert.Equal(HealthBand.NotFullyChecked, score.Band);
        Assert.Equal("Not fully checked", score.BandLabel);
        Assert.Equal(["whether the drives are healthy"], score.NotChecked);
    }

    [Fact]
    public void CompareNamesWhatWasFixedAndWhatAppeared()
    {
        var before = AllChecked();
        before[4] = Found("disk.free", FindingSeverity.Warning);
        var after = AllChecked();
        after[1] = Found("fw.public", FindingSeverity.Problem);

        var change = HealthScorer.Compare(HealthScorer.Score(before), HealthScorer.Score(after));

        Assert.Equal("disk.free", Assert.Single(change.Resolved).Key);
        Assert.Equal("fw.public", Assert.Single(change.Appeared).Key);
        Assert.Equal(-20, change.Delta);
    }
}
