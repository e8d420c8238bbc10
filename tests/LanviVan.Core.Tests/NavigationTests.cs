/*
 * Checks three parts of Home. CheckOverviewBuilder turns per-module check results into area cards
 * and a headline. AppSearch ranks page and problem entries for a typed query. SafetyNet words the
 * state of the latest restore point. The helpers Checked and Found build module states and
 * findings with only a key and a severity that matter: the key doubles as the label and the
 * severity's name as the value.
 */
using LanviVan.Core.Abstractions;
using LanviVan.Core.Navigation;

namespace LanviVan.Core.Tests;

/// <summary>Home's overview cards and the search of pages and problems.</summary>
public sealed class NavigationTests
{
    /// <summary>
    /// Builds a low-risk, read-only module state included in the tune-up, whose analysis carries
    /// the given findings; the id is reused as the result's ModuleId.
    /// </summary>
    private static ModuleCheckState Checked(string id, ToolCategory category, params Finding[] findings) =>
        new(id, category, RiskLevel.Low, IncludeInTuneUp: true, IsReadOnly: true,
            new AnalysisResult { ModuleId = id, Findings = findings });

    private static Finding Found(string key, FindingSeverity severity) =>
        new() { Key = key, Label = key, Value = severity.ToString(), Severity = severity };

    [Fact]
    public void OverviewSortsHealthFindingsOntoTheirCards()
    {
        // The health check supplies four findings of mixed severity, while the second module
        // returns only a BlockedReason, so it contributes no findings to any card.
        var overview = CheckOverviewBuilder.Build(
        [
            Checked("health-check", ToolCategory.Health,
                Found("disk.free", FindingSeverity.Problem),
                Found("av.realtime", FindingSeverity.Warning),
                Found("wu.service", FindingSeverity.Problem),
                Found("restart.pending", FindingSeverity.Good)),
            // A blocked check counts as not run.
            new ModuleCheckState("startup-manager", ToolCategory.Performance, RiskLevel.Low, true, false,
                new AnalysisResult { ModuleId = "startup-manager", BlockedReason = "Could not read." }),
        ]);

        // Cards come back in this fixed order, whichever findings arrived.
        Assert.Equal([OverviewArea.Space, OverviewArea.Speed, OverviewArea.Problems, OverviewArea.Protection],
            overview.Cards.Select(c => c.Area));
        Assert.Equal(OverviewStatus.NeedsAttention, overview.Card(OverviewArea.Space).Status);
        // Speed stays Unknown: the restart finding is Good and the only other module was blocked.
        Assert.Equal(OverviewStatus.Unknown, overview.Card(OverviewArea.Speed).Status);
        Assert.Equal(OverviewStatus.Problem, overview.Card(OverviewArea.LikelyProblems).Status);
        Assert.Equal(OverviewStatus.CouldNotCheck, overview.Card(OverviewArea.Protection).Status);
        Assert.Equal("Worth a look", overview.Card(OverviewArea.Protection).StatusText);
        // Three findings are not Good (two Problem, one Warning), which gives the 3 in the
        // headline; the Good restart finding is not counted.
        Assert.Equal("3 things are worth a look", overview.Headline);
    }

    [Fact]
    public void NothingCheckedSaysSo()
    {
        // With an empty list of module states the overview reports NothingChecked, and the
        // headline names the app.
        var overview = CheckOverviewBuilder.Build([]);

        Assert.True(overview.NothingChecked);
        Assert.Equal(AppInfo.Name + " could not check this PC", overview.Headline);
        // Only the first card's text is asserted here.
        Assert.Equal("Not checked", overview.Cards[0].StatusText);
    }

    [Fact]
    public void SearchRanksTitlesFirstAndPagesBeforeProblems()
    {
        // Builds the full search list: pages visible without technician mode, followed by one
        // entry per catalogued symptom.
        var entries = AppSearch.Pages(technicianMode: false)
            .Concat(AppSearch.Problems(SymptomCatalog.All))
            .ToList();

        // A problem whose title matches the query comes before pages here, so the first hit is the
        // printer problem entry.
        var printer = AppSearch.Find("printer", entries);
        Assert.Equal("printer", printer[0].Id);
        Assert.Equal(SearchKind.Problem, printer[0].Kind);

        // "undo" is a page's search word; no title starts with it.
        Assert.Equal(AppSections.History, AppSearch.Find("  undo ", entries)[0].Id);
        // Queries are trimmed, so a whitespace-only query returns nothing rather than every entry.
        Assert.Empty(AppSearch.Find(" ", entries));
        // The technician page appears only in the list built with technicianMode true, so its
        // search words cannot surface it from the normal list.
        Assert.DoesNotContain(AppSearch.Find("invoices", entries), e => e.Id == AppSections.Technician);
        Assert.Contains(AppSearch.Find("invoices", AppSearch.Pages(technicianMode: true)), e => e.Id == AppSections.Technician);
    }

    // Home's safety net: a restore point made today reads as today; every other state warns and
    // says the program asks before each change.
    [Theory]
    [InlineData(SafetyNetState.Protected, true, "Restore point made today")]
    [InlineData(SafetyNetState.Protected, false, "No restore point yet. One is made before the first change.")]
    [InlineData(SafetyNetState.Off, true, "System Restore is off, so there is no restore point to go back to. {0} asks before each change.")]
    public void TheSafetyNetSaysWhereTheLatestRestorePointStands(SafetyNetState state, bool pointMade, string expected)
    {
        // One fixed instant serves as both the restore point time and "now", so the point reads as
        // made today.
        var now = new DateTimeOffset(2026, 3, 4, 15, 0, 0, TimeSpan.Zero);

        // Only the start of the text is compared, after {0} is filled with the app name; a null
        // point time stands for no restore point made.
        Assert.StartsWith(string.Format(expected, AppInfo.Name), SafetyNet.Text(state, pointMade ? now : null, now));
        // Every state other than Protected counts as a warning, whether or not a point was made.
        Assert.Equal(state != SafetyNetState.Protected, SafetyNet.IsWarning(state));
    }
}
