using LanviVan.Core.Abstractions;
using LanviVan.Core.Background;
using LanviVan.Core.Licensing;
using LanviVan.Core.Logging;
using LanviVan.Core.Safety;

namespace LanviVan.Core.Tests;

/// <summary>Background runs: the launch, the runner's planning, the Plus settings and the daily notification.</summary>
public sealed class BackgroundTests : TempFolderTest
{
    private static readonly DateTimeOffset Now = new(2026, 3, 4, 10, 0, 0, TimeSpan.Zero);

    [Theory]
    [InlineData(new[] { "--background", "all" }, LaunchKind.ActionJob, BackgroundJob.All)]
    [InlineData(new[] { "--background", "watchdog" }, LaunchKind.ActionJob, BackgroundJob.Watchdog)]
    [InlineData(new[] { "--background", "tidy" }, LaunchKind.Invalid, BackgroundJob.All)]
    [InlineData(new[] { "--open", LaunchArguments.LinkScheme + ":" + LaunchArguments.HistoryPage }, LaunchKind.OpenResult, BackgroundJob.All)]
    [InlineData(new string[0], LaunchKind.Interactive, BackgroundJob.All)]
    public void TheProgramsLaunchNamesMatchWhatTheParserProduces(string[] args, LaunchKind kind, BackgroundJob job)
    {
        var launch = LaunchArguments.Parse(args);

        Assert.Equal((kind, job), (launch.Kind, launch.Job));
    }

    [Fact]
    public async Task ABackgroundRunThatIsNotElevatedEndsWithCodeTwo()
    {
        // Here, as on a PC where the task lost its administrator rights, the run refuses before doing anything.
        Assert.Equal(2, await BackgroundHost.RunAsync(BackgroundJob.All, "1.0.0", CancellationToken.None));
    }

    [Theory]
    [InlineData(false, false, 2)]
    [InlineData(true, true, 5)]
    [InlineData(true, false, 3)]
    public async Task ARefusedRunDoesNoWorkAndReturnsThePlannersCode(bool elevated, bool portable, int code)
    {
        var parts = new FakeParts(Folder, Log) { IsElevated = elevated, IsPortable = portable };
        parts.Settings.Save(new PlusSettings { AutopilotOn = true, WatchdogOn = true, StartupHistoryOn = true });

        var exit = await new BackgroundRunner(parts.Build()).RunAsync(BackgroundJob.All, CancellationToken.None);

        Assert.Equal(code, exit);
        Assert.Equal(0, parts.AutopilotRuns + parts.CheckRuns);
        // Only a copy licensed for none of the jobs loses its scheduled task.
        string[] removed = code == 3 ? [BackgroundRunPlanner.NotLicensedReason] : [];
        Assert.Equal(removed, parts.Removed);
    }

    [Fact]
    public void PlusSettingsRoundTripAndABadFileGivesTheDefaults()
    {
        var store = new PlusSettingsStore(Log, Path.Combine(Folder, "plus.json"));
        Assert.False(store.Load().AnyOn);

        var saved = new PlusSettings
        {
            AutopilotOn = true,
            AutopilotDay = DayOfWeek.Wednesday,
            AutopilotHour = 19,
            AppUpdateIds = ["Notepad++.Notepad++"],
        }.WithAlert("browser", false).WithAlert("startup-slower", false);
        Assert.True(store.Save(saved));

        var loaded = store.Load();
        Assert.Equal((DayOfWeek.Wednesday, new TimeOnly(19, 0)), (loaded.AutopilotDay, loaded.AutopilotTime));
        Assert.Equal(new[] { "Notepad++.Notepad++" }, loaded.AppUpdateIds);
        Assert.False(loaded.IsAlertOn("Browser"));
        Assert.True(loaded.IsAlertOn("startup"));
        Assert.False(loaded.IsAlertOn("startup-slower"));
        Assert.True(loaded.WithAlert("browser", true).IsAlertOn("browser"));

        File.WriteAllText(store.FilePath, "{ not json");
        Assert.Equal(new PlusSettings().AutopilotTime, store.Load().AutopilotTime);
        Assert.False(store.Load().AutopilotOn);
    }

    [Theory]
    [InlineData(-3, 75, 0, 59)]
    [InlineData(30, 0, 23, 0)]
    public void AHandEditedTimeIsPulledBackIntoRange(int hour, int minute, int wantHour, int wantMinute)
        => Assert.Equal(new TimeOnly(wantHour, wantMinute), new PlusSettings { AutopilotHour = hour, AutopilotMinute = minute }.AutopilotTime);

    [Fact]
    public void OnlyAgreedAppsThatAreNotExcludedMayBeUpdated()
    {
        var settings = new PlusSettings
        {
            AppUpdatesOn = true,
            AppUpdatesConsentAt = Now,
            AppUpdateIds = ["Notepad++.Notepad++", "Google.Chrome", "VideoLAN.VLC"],
            AppUpdatesConsentIds = ["Notepad++.Notepad++", "Google.Chrome"],
        };

        Assert.Equal(new[] { "Notepad++.Notepad++" }, AppAutoUpdateRules.Approved(settings));
        Assert.Empty(AppAutoUpdateRules.Approved(settings with { AppUpdatesConsentAt = null }));
    }

    [Fact]
    public void AtMostOneNotificationADayTheRestWait()
    {
        var alert = Notice("Startup got slower");
        var tidy = Notice("Autopilot tidied up");

        // Inside the day everything waits, the same message only once.
        var held = BackgroundRunner.PlanNotice([alert], [alert, tidy], Now.AddHours(-3), Now);
        Assert.Null(held.Show);
        Assert.Equal(new[] { "Startup got slower", "Autopilot tidied up" }, held.Pending.Select(n => n.Message.Title));

        // A day on, one notification stands for all of them.
        var summed = BackgroundRunner.PlanNotice(held.Pending, [], Now.AddHours(-3), Now.AddDays(1));
        Assert.Equal(LaunchArguments.HomeLink, summed.Show!.Link);
        Assert.StartsWith("2 things worth a look", summed.Show.Body);

        // A single notice is shown as it is; a clock put back does not hold it forever.
        Assert.Equal(tidy.Message, BackgroundRunner.PlanNotice([], [tidy], Now.AddDays(3), Now).Show);
        Assert.Null(BackgroundRunner.PlanNotice([], [], null, Now).Show);
    }

    [Fact]
    public void AnAutopilotRunWithAFailedPartIsNotCalledFine()
    {
        var failed = new TuneUpOutcome(
            [new TuneUpModuleOutcome("temp-cleanup", "Temporary files", new ExecutionResult { ModuleId = "temp-cleanup", Succeeded = false, Summary = "Could not clear." })],
            new RestorePointResult(RestorePointOutcome.Created, "Made."), StoppedEarly: false, Summary: string.Empty);

        Assert.NotEqual(AutopilotWording.NothingToDo, AutopilotWording.Notification(failed));
    }

    [Fact]
    public void HeldNoticesAndRecentAlertsSurviveTheStateFile()
    {
        var store = new BackgroundStateStore(Log, Path.Combine(Folder, "background-state.json"));
        var alert = new BackgroundAlert("remote-access", "AnyDesk was installed", "Detail.", "scam-shield",
            OwnedDedupeKey: "remote-access:anydesk:installed");

        store.Save(BackgroundState.Empty with
        {
            HeldNotices = [Notice("Startup got slower")],
            RecentAlerts = RecentAlertList.Merge([], [alert with { AcknowledgeKey = alert.OwnedDedupeKey }], Now),
        });

        var loaded = store.Load();
        Assert.Equal(Notice("Startup got slower"), Assert.Single(loaded.HeldNotices));
        Assert.Equal("remote-access:anydesk:installed", Assert.Single(loaded.RecentAlerts).Key);
    }

    private static PendingNotice Notice(string title)
        => new(new ToastMessage(title, title + ".", "Review", LaunchArguments.HomeLink));

    /// <summary>The runner's parts, with every outside piece replaced by one that counts its calls.</summary>
    private sealed class FakeParts(string folder, ActionLogger log)
    {
        public bool IsElevated { get; init; } = true;

        public bool IsPortable { get; init; }

        public PlusSettingsStore Settings { get; } = new(log, Path.Combine(folder, "plus.json"));

        public int AutopilotRuns { get; private set; }

        public int CheckRuns { get; private set; }

        public List<string> Removed { get; } = [];

        public BackgroundRunnerParts Build() => new()
        {
            Logger = log,
            // No licence: Plus stays locked, as it does on every copy here.
            Access = () => TechnicianAccess.Fresh(new DateOnly(2026, 1, 1)),
            Settings = Settings,
            State = new BackgroundStateStore(log, Path.Combine(folder, "background-state.json")),
            Checks = new BackgroundCheckRegistry().Register(new CountingCheck(() => CheckRuns++)),
            Locks = new NoLocks(),
            Notifier = new NoNotifier(),
            Autopilot = () =>
            {
                AutopilotRuns++;
                throw new InvalidOperationException("Autopilot must not run in a refused run.");
            },
            AppUpdates = () => throw new InvalidOperationException("App updates must not run in a refused run."),
            CheckContext = check => new BackgroundCheckContext
            {
                Logger = log,
                StateFolder = folder,
                EnabledAlertKinds = new HashSet<string>(),
                Now = Now,
            },
            RemoveTask = why =>
            {
                Removed.Add(why);
                return new TaskSyncResult(TaskSyncAction.Removed);
            },
            IsElevated = IsElevated,
            IsPortable = IsPortable,
            OnAcPower = () => true,
            RestartPending = () => false,
            ThisVersionWithdrawn = _ => Task.FromResult(false),
        };
    }

    private sealed class CountingCheck(Action ran) : IBackgroundCheck
    {
        public string Id => "watchdog";

        public string Name => "Watchdog";

        public Feature Feature => Feature.Watchdog;

        public Task<IReadOnlyList<BackgroundAlert>> RunAsync(BackgroundCheckContext context, CancellationToken cancellationToken)
        {
            ran();
            return Task.FromResult<IReadOnlyList<BackgroundAlert>>([]);
        }
    }

    private sealed class NoLocks : IBackgroundLocks
    {
        public IDisposable? TryAcquire(string name) => null;
    }

    private sealed class NoNotifier : IBackgroundNotifier
    {
        public bool Show(ToastMessage message) => throw new InvalidOperationException("A refused run shows nothing.");
    }
}
