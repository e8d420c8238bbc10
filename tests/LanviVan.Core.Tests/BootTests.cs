using LanviVan.Core.Background;
using LanviVan.Core.Boot;
using LanviVan.Core.Modules;

namespace LanviVan.Core.Tests;

/// <summary>Startup Time History: the background check, its alert, and the slow-item kinds it keeps.</summary>
public sealed class BootTests : TempFolderTest
{
    private static readonly DateTimeOffset Now = new(2026, 3, 4, 10, 0, 0, TimeSpan.Zero);

    /// <summary>Fifteen startups of 40 seconds, then five of 70 seconds that a new driver held up.</summary>
    private static IReadOnlyList<BootRecord> GettingSlower() =>
    [
        .. Enumerable.Range(0, 15).Select(i => Boot(i, 40_000)),
        .. Enumerable.Range(15, 5).Select(i => Boot(i, 70_000) with
        {
            SlowItems = [new BootSlowItem(BootSlowKind.Driver, "newdriver.sys", 25_000)],
        }),
    ];

    private static BootRecord Boot(int day, long ms)
        => new() { Started = Now.AddDays(day - 30), TotalMs = ms, MainPathMs = ms / 2 };

    private BackgroundCheckContext CheckContext(params string[] enabled) => new()
    {
        Logger = Log,
        StateFolder = Folder,
        EnabledAlertKinds = enabled.ToHashSet(StringComparer.OrdinalIgnoreCase),
        Now = Now,
    };

    // Startup Time History: every startup is recorded; the slowdown is said once, and only while its alert is on.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task StartupGettingSlowerIsRecordedAndSaidOnceWhenItsAlertIsOn(bool alertOn)
    {
        var check = new StartupHistoryCheck((_, _) => new BootTimes(GettingSlower(), null, null));
        var context = alertOn ? CheckContext(PlusSettings.StartupSlowerAlert) : CheckContext();

        var alerts = await check.RunAsync(context, CancellationToken.None);

        Assert.Equal(alertOn ? 1 : 0, alerts.Count);
        Assert.All(alerts, a => Assert.Equal(("startup-slower", "boot-check"), (a.Kind, a.ModuleId)));
        Assert.All(alerts, a => Assert.Contains("newdriver.sys", a.Detail));
        var saved = new StartupHistoryStore(StartupHistoryStore.PathIn(Folder)).Load();
        Assert.Equal(20, saved.Boots.Count);
        Assert.Equal(alertOn, saved.Slowdown.Active);

        // The same slowdown read again is not said again.
        Assert.Empty(await check.RunAsync(context, CancellationToken.None));
    }

    // boot-check: the tool reads the startup times and names the typical time and what held it up.
    [Fact]
    public async Task StartupTimeCheckNamesTheTypicalTimeAndWhatSlowedItDown()
    {
        var module = new BootCheckModule(_ => new BootTimes(GettingSlower(), null, null), () => null);

        var analysis = await module.AnalyzeAsync(Context(), CancellationToken.None);

        // The typical time is the middle of the last ten: five of 40 seconds and five of 70.
        Assert.Equal("Startup typically takes about 55 s (10 startups measured).", analysis.Summary);
        Assert.Equal("What slowed startup down", analysis.Findings.Single(f => f.Label == "Driver: newdriver.sys").Group);
        Assert.Empty(analysis.Changes);
    }

    [Theory]
    [InlineData(101, BootSlowKind.Application, "Program")]
    [InlineData(102, BootSlowKind.Driver, "Driver")]
    [InlineData(103, BootSlowKind.Service, "Service")]
    [InlineData(109, BootSlowKind.Device, "Device")]
    [InlineData(105, BootSlowKind.Other, "Windows")]
    public void ASlowStartupEventIsReadAsItsKind(int eventId, BootSlowKind kind, string label)
    {
        const string xml = """
            <Event xmlns="http://schemas.microsoft.com/win/2004/08/events/event">
              <EventData><Data Name="Name">C:\Program Files\Tool\tool.exe</Data><Data Name="DegradationTime">4200</Data></EventData>
            </Event>
            """;

        var item = BootEventReader.ParseSlowItem(eventId, xml);

        Assert.Equal(new BootSlowItem(kind, "tool.exe", 4200), item);
        Assert.Equal(label, StartupHistoryWording.KindLabel(item!.Kind));
    }

    [Fact]
    public void SlowItemKindsAreKeptByName()
    {
        var store = new StartupHistoryStore(StartupHistoryStore.PathIn(Folder));
        var (history, _) = StartupHistory.Empty.Merge(GettingSlower(), Now);

        Assert.True(store.Save(history));

        Assert.Contains("\"Driver\"", File.ReadAllText(store.FilePath));
        Assert.Equal(BootSlowKind.Driver, store.Load().Boots[^1].SlowItems[0].Kind);
    }
}
