/*
 * Checks HealthScorer against hand-built findings. Score turns a list of findings into points, a
 * band and deductions; Summarise puts the score into words; and Compare sets two scores side by
 * side. Each test starts from AllChecked, which holds five core checks all Ok, and then swaps or
 * adds findings to reach one case.
 */
using LanviVan.Core.Abstractions;
using LanviVan.Core.Scoring;

namespace LanviVan.Core.Tests;

/// <summary>The health score and its band, from made-up findings.</summary>
public sealed class ScoringTests
{
    /// <summary>
    /// Label falls back to the key, so a reason that names a finding shows its key unless a label
    /// is given.
    /// </summary>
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

    // Home's score and the reason it gives: the core areas decide the band; one left unread is
    // never called healthy.
    [Theory]
    [InlineData(null, FindingSeverity.Ok, 100, HealthBand.Healthy, "Healthy", "Nothing important needs attention.")]
    [InlineData("av.protection", FindingSeverity.Problem, 60, HealthBand.AtRisk, "At risk", "Main thing to look at: av.protection")]
    [InlineData("disk.health", null, 100, HealthBand.NotFullyChecked, "Not fully checked",
        "Nothing wrong found, but {0} could not check whether the drives are healthy.")]
    public void TheCoreAreasDecideTheBandAndTheReason(string? key, FindingSeverity? severity, int points, HealthBand band, string label, string reason)
    {
        // Drops the finding for key (nothing is dropped when key is null). When a severity is
        // given, the finding is added back with that severity; a null severity leaves the check
        // unanswered.
        var findings = AllChecked().Where(f => f.Key != key).ToList();
        if (severity is { } changed) findings.Add(Found(key!, changed));

        var score = HealthScorer.Score(findings);

        Assert.Equal((points, band, label), (score.Points, score.Band, score.BandLabel));
        // IsComplete is false exactly in the NotFullyChecked case: a core check left unread still
        // scores 100.
        Assert.Equal(band != HealthBand.NotFullyChecked, score.IsComplete);
        // The reason can carry the app name through {0}, and StartsWith allows more text after it.
        Assert.StartsWith(string.Format(reason, AppInfo.Name), HealthScorer.Summarise(score));
    }

    [Fact]
    public void HousekeepingAloneNeverGoesBelowNeedsAttention()
    {
        var findings = AllChecked();
        // Four upkeep and device problems are added on top of the all-Ok core set, including a
        // second disk.free finding labelled C:.
        findings.AddRange([Found("disk.free", FindingSeverity.Problem, "C:"), Found("restart.pending", FindingSeverity.Warning),
                           Found("win.image", FindingSeverity.Problem), Found("devices.problem.usb", FindingSeverity.Problem)]);

        var score = HealthScorer.Score(findings);

        // Upkeep is capped at 15 whatever it adds up to; devices at 2.
        Assert.Equal(100 - 15 - 2, score.Points);
        // Worked: 100 - 15 - 2 = 83, which the scorer places in the Fair band. At least one
        // deduction is marked AlreadyCounted.
        Assert.Equal(HealthBand.Fair, score.Band);
        Assert.Contains(score.Deductions, d => d.AlreadyCounted);
    }

    [Fact]
    public void CompareNamesWhatWasFixedAndWhatAppeared()
    {
        var before = AllChecked();
        // In AllChecked's order, index 4 is disk.free and index 1 is fw.public. Before has a
        // free-space warning and after a firewall problem instead.
        before[4] = Found("disk.free", FindingSeverity.Warning);
        var after = AllChecked();
        after[1] = Found("fw.public", FindingSeverity.Problem);

        var change = HealthScorer.Compare(HealthScorer.Score(before), HealthScorer.Score(after));

        Assert.Equal("disk.free", Assert.Single(change.Resolved).Key);
        Assert.Equal("fw.public", Assert.Single(change.Appeared).Key);
        // Delta is after minus before, in points. A warning resolved and a problem appearing net
        // to -20.
        Assert.Equal(-20, change.Delta);
    }
}
