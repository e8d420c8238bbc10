/*
 * Tests the pure rule helpers behind crash analysis, the Defender role and event triage, with
 * every input built in memory and no temporary folder. Each test passes plain records to a static
 * method and checks the grouped or classified result.
 */
using LanviVan.Core.Abstractions;
using LanviVan.Core.Diagnostics;

namespace LanviVan.Core.Tests;

public sealed class DiagnosticsTests
{
    /// <summary>
    /// Every event time in these tests is set relative to this fixed UTC instant, so results do not
    /// depend on the clock.
    /// </summary>
    private static readonly DateTime Logged = new(2026, 3, 10, 9, 0, 0, DateTimeKind.Utc);

    // crash-analyzer: the reader files the dirty-shutdown event as EventLog6008 and the incident looks
    // it up as DirtyShutdown6008; the crash time must come from it.
    [Fact]
    public void CrashIncidentTakesItsTimeFromTheDirtyShutdownEvent()
    {
        // The shutdown happened 12 minutes before the log time. The 6008 event is logged one
        // minute after the 41 event, and the two must still group into one incident.
        var shutdown = Logged.AddMinutes(-12);
        var incidents = CrashEvidence.Group(
        [
            new CrashEvent(CrashSource.KernelPower41, Logged, Logged),
            new CrashEvent(CrashSource.EventLog6008, Logged.AddMinutes(1), shutdown),
        ]);

        var incident = Assert.Single(incidents);
        // The incident time is the shutdown time carried by the 6008 event, not the time either
        // event was logged.
        Assert.Equal(shutdown, incident.WhenUtc);
        Assert.Equal(CrashArea.Power, incident.Area);
    }

    [Theory]
    [InlineData(0xD1u, CrashArea.Driver)]
    [InlineData(0x0BADC0DEu, CrashArea.System)]
    public void BlueScreenAreaComesFromTheStopCodeTable(uint code, CrashArea area)
    {
        // A single bug-check event with a stop code is enough for an incident that counts as a
        // blue screen.
        var incident = Assert.Single(CrashEvidence.Group(
            [new CrashEvent(CrashSource.BugCheck1001, Logged, Logged) { StopCode = code }]));

        Assert.True(incident.IsBlueScreen);
        Assert.Equal(area, incident.Area);
    }

    // defender-scan: the role decides whether a scan is offered at all.
    [Theory]
    [InlineData("Normal", true, true, DefenderRole.Active, true)]
    [InlineData("Normal", false, true, DefenderRole.Off, false)]
    [InlineData("EDR Block Mode", null, true, DefenderRole.EdrBlock, true)]
    [InlineData("Passive Mode", false, true, DefenderRole.Passive, true)]
    [InlineData("Not running", null, true, DefenderRole.Off, false)]
    [InlineData(null, null, true, DefenderRole.Unknown, false)]
    [InlineData("Normal", true, false, DefenderRole.Missing, false)]
    public void DefenderRoleDecidesWhetherAScanIsOffered(string? mode, bool? enabled, bool classes, DefenderRole role, bool canScan)
    {
        // Missing event classes give Missing even when the mode reads Normal. Passive and EDR
        // block modes can still scan, while Off, Unknown and Missing cannot.
        Assert.Equal(role, DefenderFacts.RoleOf(mode, enabled, classes));
        Assert.Equal(canScan, DefenderFacts.CanScan(role));
    }

    // event-triage: a bad block in the last week is a problem, named by its drive; nothing is good.
    [Fact]
    public void EventTriageSummarisesRecentMatchesAndNamesTheDrive()
    {
        // The rule is looked up by key. First throws if the key is ever renamed.
        var rule = EventTriageRules.All.First(r => r.Key == "disk.bad-block");
        var now = Logged;
        // Builds events for the rule's first provider. The drive name is the first positional
        // value.
        LoggedEvent Event(int daysAgo, string drive) => new()
        {
            Provider = rule.Providers[0],
            EventId = 7,
            Level = 2,
            TimeUtc = now.AddDays(-daysAgo),
            Positional = [drive],
        };

        // The events are 1, 3, 20 and 45 days old. Last7 counts 2, Last30 counts 3, and the 45-day
        // event counts in neither. The drive seen most often becomes TopOffender.
        var outcome = EventTriageRules.Summarize(rule,
            [Event(1, @"\Device\Harddisk1\DR1"), Event(3, @"\Device\Harddisk1\DR1"), Event(20, @"\Device\Harddisk0\DR0"), Event(45, "old")],
            now);

        Assert.Equal(FindingSeverity.Problem, outcome.Severity);
        Assert.Equal(2, outcome.Last7);
        Assert.Equal(3, outcome.Last30);
        Assert.Equal(@"\Device\Harddisk1\DR1", outcome.TopOffender);
        // With no matching events the rule reports Good.
        Assert.Equal(FindingSeverity.Good, EventTriageRules.Summarize(rule, [], now).Severity);
    }
}
