using LanviVan.Core.Platform;
using LanviVan.Core.Watchdog;

namespace LanviVan.Core.Tests;

/// <summary>The Watchdog run: a fake session read against a baseline on disk, the dedupe, and acknowledging.</summary>
public sealed class WatchdogTests : TempFolderTest
{
    private const long GiB = 1L << 30;
    private static readonly DateTime Start = new(2026, 3, 2, 9, 0, 0, DateTimeKind.Utc);

    private WatchdogOptions Options(params string[] disabled)
        => new() { BaselinePath = Path.Combine(Folder, "watchdog.json"), DisabledAlerts = disabled };

    private Task<WatchdogResult> Run(FakeSession session, DateTime nowUtc, WatchdogOptions? options = null)
        => WatchdogScanner.RunAsync(options ?? Options(), Log, () => session, nowUtc, CancellationToken.None);

    private static RemoteAccessTool AnyDesk(bool running = false)
        => new("AnyDesk", "AnyDesk", null, running, StartsWithWindows: false, UsuallyManagedIt: false);

    // With no records, or records that cannot be read, Watchdog starts watching again without an alert.
    [Theory]
    [InlineData(null, WatchdogWording.FirstRun)]
    [InlineData("not json", WatchdogWording.RestartedWatching)]
    public async Task FirstRunStartsWatchingSilentlyAndSavesTheBaseline(string? baseline, string summary)
    {
        var session = new FakeSession { Remote = [AnyDesk()] };
        if (baseline is not null) File.WriteAllText(Options().BaselinePath!, baseline);

        var result = await Run(session, Start);

        Assert.True(result.IsFirstRun);
        Assert.True(result.BaselineSaved);
        Assert.Empty(result.Alerts);
        Assert.StartsWith(summary, result.Summary);
        Assert.Equal(WatchdogCheckState.StartedWatching, result.Checks.Single(c => c.Kind == "remote-access").State);
        Assert.True(session.Disposed);
        Assert.True(File.Exists(Options().BaselinePath));
    }

    [Fact]
    public async Task ANewRemoteToolAlertsOnceThenRemindsAfterAWeekUntilAcknowledged()
    {
        var session = new FakeSession();
        await Run(session, Start);

        session.Remote = [AnyDesk()];
        var found = await Run(session, Start.AddHours(6));
        var alert = Assert.Single(found.Alerts);
        Assert.Equal("remote-access", alert.Kind);
        Assert.Equal(WatchdogSeverity.Warning, alert.Severity);
        Assert.Equal("remote-access:anydesk:installed", alert.DedupeKey);
        var check = found.Checks.Single(c => c.Kind == "remote-access");
        Assert.Equal((WatchdogCheckState.Checked, 1), (check.State, check.Alerts));

        // The same finding a few hours later is not news.
        Assert.Empty((await Run(session, Start.AddHours(12))).Alerts);

        // A week on, a warning that is still there comes back as a reminder.
        var reminder = Assert.Single((await Run(session, Start.AddDays(8))).Alerts);
        Assert.True(reminder.IsReminder);

        // Once seen, it stays quiet.
        Assert.Equal(1, WatchdogScanner.Acknowledge(Options(), Log, [alert.DedupeKey]));
        Assert.Empty((await Run(session, Start.AddDays(16))).Alerts);
    }

    [Fact]
    public async Task ADriveFillingUpAlertsOnceAtEachWorseLevel()
    {
        var session = new FakeSession { Space = new SpaceFact("C:", 200 * GiB, 500 * GiB) };
        await Run(session, Start);

        session.Space = new SpaceFact("C:", 5 * GiB, 500 * GiB);
        var alert = Assert.Single((await Run(session, Start.AddHours(6))).Alerts);
        Assert.Equal(("low-space", WatchdogSeverity.Warning), (alert.Kind, alert.Severity));

        Assert.Empty((await Run(session, Start.AddHours(12))).Alerts);

        // Once the space is back the records drop it, and stopping its reminders still succeeds.
        session.Space = new SpaceFact("C:", 200 * GiB, 500 * GiB);
        await Run(session, Start.AddHours(18));
        Assert.Equal(1, WatchdogScanner.Acknowledge(Options(), Log, [alert.DedupeKey]));
    }

    [Fact]
    public async Task AFailedReadOrADisabledKindOnlyCostsItsOwnCheck()
    {
        var session = new FakeSession { CrashesFail = true };

        var result = await Run(session, Start, Options("drive-health"));

        Assert.Equal(WatchdogCheckState.CouldNotCheck, result.Checks.Single(c => c.Kind == "crash-after-update").State);
        Assert.Equal(WatchdogCheckState.Disabled, result.Checks.Single(c => c.Kind == "drive-health").State);
        Assert.Equal(WatchdogCheckState.StartedWatching, result.Checks.Single(c => c.Kind == "low-space").State);
        Assert.False(session.DrivesRead);
        Assert.Contains("Could not check crashes after Windows updates", result.Summary);
    }

    [Fact]
    public async Task ABaselineFromANewerVersionIsLeftAlone()
    {
        var path = Options().BaselinePath!;
        const string newer = """{ "SchemaVersion": 99 }""";
        File.WriteAllText(path, newer);

        var result = await Run(new FakeSession(), Start);

        Assert.Equal(WatchdogWording.NewerBaseline, result.Summary);
        Assert.False(result.BaselineSaved);
        Assert.Equal(newer, File.ReadAllText(path));
    }

    [Fact]
    public async Task AnotherRunHoldingTheRecordsMeansNothingIsRead()
    {
        var session = new FakeSession();
        using var held = WatchdogBaselineStore.TryLock(Options().BaselinePath!, out _);

        var result = await Run(session, Start);

        Assert.True(result.AlreadyRunning);
        Assert.False(session.DrivesRead);
        Assert.Equal(0, WatchdogScanner.Acknowledge(Options(), Log, ["remote-access:anydesk:installed"]));
    }

    [Theory]
    [InlineData("signed:Contoso", "unsigned", true)]
    [InlineData("signed:Contoso", "invalid", true)]
    [InlineData("signed:Contoso", "signed:Someone Else", true)]
    [InlineData("signed:Contoso", "signed:contoso", false)]
    [InlineData("signed:Contoso", "missing", false)]
    [InlineData("signed:Contoso", "unknown", false)]
    [InlineData("unsigned", "invalid", false)]
    public void OnlyASignedFileLosingItsPublisherCountsAsReplaced(string before, string now, bool degraded)
        => Assert.Equal(degraded, WatchdogFacts.IsDegraded(before, now));

    /// <summary>Reads what the test sets; nothing touches the PC.</summary>
    private sealed class FakeSession : IWatchdogSession
    {
        public IReadOnlyList<RemoteAccessTool> Remote { get; set; } = [];

        public SpaceFact Space { get; set; } = new("C:", 200 * GiB, 500 * GiB);

        public bool CrashesFail { get; init; }

        public bool DrivesRead { get; private set; }

        public bool Disposed { get; private set; }

        public StartupRead ReadStartup(CancellationToken cancellationToken) => new([], ["machine"], []);

        public BrowserRead ReadBrowser(CancellationToken cancellationToken) => new(false, [], ["machine"], []);

        public IReadOnlyList<RemoteAccessTool> ReadRemoteAccess(CancellationToken cancellationToken) => Remote;

        public IReadOnlyList<DriveFact> ReadDrives(CancellationToken cancellationToken)
        {
            DrivesRead = true;
            return [];
        }

        public SpaceFact ReadSpace(CancellationToken cancellationToken) => Space;

        public CrashRead ReadCrashes(DateTime nowUtc, CancellationToken cancellationToken)
            => CrashesFail ? throw new InvalidOperationException("The System log could not be read.") : new([], null, 0);

        public void Dispose() => Disposed = true;
    }
}
