using LanviVan.Core.Background;
using LanviVan.Core.Boot;
using LanviVan.Core.Logging;

namespace LanviVan.Core.Tests;

/// <summary>Startup Time History: the background check, its alert, and the slow-item kinds it keeps.</summary>
public sealed class BootTests : IDisposable
{
    private static readonly DateTimeOffset Now = new(2026, 3, 4, 10, 0, 0, TimeSpan.Zero);

    private readonly string _folder = Path.Combine(Path.GetTempPath(), "bf-boot-" + Guid.NewGuid().ToString("N"));
    private readonly ActionLogger _log;

    public BootTests()
    {
        Directory.CreateDirectory(_folder);
        _log = new ActionLogger(Path.Combine(_folder, "test.log"));
    }

    public void Dispose()
    {
        _log.Dispose();
        Directory.Delete(_folder, recursive: true);
    }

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

    private BackgroundCheckContext Context(params string[] enabled) => new()
    {
        Logger = _log,
        StateFolder = _folder,
        EnabledAlertKinds = enabled.ToHashSet(StringComparer.OrdinalIgnoreCase),
        Now = Now,
    };

    [Fact]
    public async Task StartupGettingSlowerIsRecordedAndSaidOnce()
    {
        var check = new StartupHistoryCheck((_, _) => new BootTimes(GettingSlower(), null, null));

        var alert = Assert.Single(await check.RunAsync(Context(PlusSettings.StartupSlowerAlert), CancellationToken.None));
        Assert.Equal(("startup-slower", "boot-check"), (alert.Kind, alert.ModuleId));
        Assert.Contains("newdriver.sys", alert.Detail);

        var saved = new StartupHistoryStore(StartupHistoryStore.PathIn(_folder)).Load();
        Assert.Equal(20, saved.Boots.Count);
        Assert.True(saved.Slowdown.Active);

        // The same slowdown read again is not said again.
        Assert.Empty(await check.RunAsync(Context(PlusSettings.StartupSlowerAlert), CancellationToken.None));
    }

    [Fact]
    public async Task WithTheAlertSwitchedOffStartupsAreStillRecorded()
    {
        var check = new StartupHistoryCheck((_, _) => new BootTimes(GettingSlower(), null, null, "The log was only partly read."));

        Assert.Empty(await check.RunAsync(Context(), CancellationToken.None));

        var saved = new StartupHistoryStore(StartupHistoryStore.PathIn(_folder)).Load();
        Assert.Equal(20, saved.Boots.Count);
        Assert.False(saved.Slowdown.Active);
    }

    [Fact]
    public void TheBackgroundRunPassesTheStartupAlertOnlyWhenItsSwitchIsOn()
    {
        Assert.True(new PlusSettings().IsAlertOn(PlusSettings.StartupSlowerAlert));
        Assert.False(new PlusSettings { StartupSlowerAlertOn = false }.IsAlertOn(PlusSettings.StartupSlowerAlert));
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
        var store = new StartupHistoryStore(StartupHistoryStore.PathIn(_folder));
        var (history, _) = StartupHistory.Empty.Merge(GettingSlower(), Now);

        Assert.True(store.Save(history));

        Assert.Contains("\"Driver\"", File.ReadAllText(store.FilePath));
        Assert.Equal(BootSlowKind.Driver, store.Load().Boots[^1].SlowItems[0].Kind);
    }
}
