using LanviVan.Core.Abstractions;
using LanviVan.Core.DriveOptimize;
using LanviVan.Core.Logging;
using LanviVan.Core.Modules;
using LanviVan.Core.Platform;
using LanviVan.Core.Procedures;
using LanviVan.Core.Safety;
using LanviVan.Core.Setup;
using LanviVan.Core.Technician;

namespace LanviVan.Core.Tests;

public sealed class ModulesTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "lv-modules-" + Guid.NewGuid().ToString("N"));
    private readonly ActionLogger _log;

    public ModulesTests()
    {
        Directory.CreateDirectory(_folder);
        _log = new ActionLogger(Path.Combine(_folder, "test.log"));
    }

    public void Dispose()
    {
        _log.Dispose();
        try { Directory.Delete(_folder, recursive: true); } catch (IOException) { }
    }

    private ModuleContext Context(IReadOnlyDictionary<string, string>? options = null) => new()
    {
        Logger = _log,
        PathGuard = new SafePathGuard(_log),
        RegistryBackup = new RegistryBackupService(_log, DateTimeOffset.Now, Path.Combine(_folder, "backups")),
        Options = options ?? new Dictionary<string, string>(),
    };

    // repair-disk-check, repair-system-files, repair-windows-update: nothing is checked or offered while
    // Windows waits for a restart.
    [Theory]
    [InlineData("repair-disk-check")]
    [InlineData("repair-system-files")]
    [InlineData("repair-windows-update")]
    public async Task RepairToolsWaitForAPendingRestart(string id)
    {
        Func<RestartState> pending = () => new RestartState(ServicingRestartPending: true, UpdateRestartRequired: false);
        IToolModule module = id switch
        {
            "repair-disk-check" => new DiskCheckModule(pending),
            "repair-system-files" => new SystemFileRepairModule(pending),
            _ => new WindowsUpdateRepairModule(pending),
        };

        var analysis = await module.AnalyzeAsync(Context(), CancellationToken.None);

        Assert.Equal(id, module.Id);
        Assert.Empty(analysis.Changes);
        Assert.True(ProcedureRunner.IsWaitingForRestart(analysis.BlockedReason));
    }

    // drive-optimize: check and apply through the module, with the Windows side standing in.
    [Fact]
    public async Task DriveOptimizeAppliesScheduleThenRetrimThenDefrag()
    {
        var system = new FakeDriveSystem();
        var module = new DriveOptimizeModule(system, () => new DateTimeOffset(2026, 3, 10, 12, 0, 0, TimeSpan.Zero));

        var analysis = await module.AnalyzeAsync(Context(), CancellationToken.None);
        foreach (var change in analysis.Changes)
        {
            change.Selected = true;
        }
        var result = await module.ExecuteAsync(Context(ModuleOptions.Confirmed), analysis, CancellationToken.None);

        Assert.Equal("I understand defragmenting can take hours and may remove older restore points.", module.TickTextFor(analysis.Changes));
        Assert.Equal(new[] { "schedule on", "C Retrim", "D Defrag" }, system.Calls);
        Assert.True(result.Succeeded);
        Assert.Equal(3, result.ChangesApplied);
        Assert.NotNull(result.Undo);
    }

    // browser-cache: a profile's caches are found and measured; they are only ticked when the drive
    // is short of room, since browsers reuse them to load pages faster.
    [Theory]
    [InlineData(500, false)]
    [InlineData(2, true)]
    public async Task BrowserCacheTicksCachesOnlyWhenTheDriveIsShortOfRoom(long freeGiB, bool ticked)
    {
        var profile = Path.Combine(_folder, "local", @"Google\Chrome\User Data", "Default");
        Directory.CreateDirectory(Path.Combine(profile, "Cache"));
        Directory.CreateDirectory(Path.Combine(profile, "GPUCache"));
        File.WriteAllText(Path.Combine(profile, "Cache", "data_1"), new string('x', 4096));
        File.WriteAllText(Path.Combine(profile, "GPUCache", "data_0"), new string('x', 1024));
        File.WriteAllText(Path.Combine(profile, "Bookmarks"), "{}");
        var space = new DriveSpace(freeGiB * DiskSpace.GiB, 1000 * DiskSpace.GiB);
        var module = new BrowserCacheModule(Path.Combine(_folder, "local"), () => [], _ => space, 2L * 1024 * 1024 * 1024);

        var analysis = await module.AnalyzeAsync(Context(), CancellationToken.None);

        Assert.Equal(2, analysis.Changes.Count);
        Assert.All(analysis.Changes, c => Assert.Equal(ticked, c.Selected));
        Assert.DoesNotContain(analysis.Changes, c => c.Target.EndsWith("Bookmarks", StringComparison.Ordinal));
        Assert.Equal(!ticked, analysis.Summary.Contains("Not ticked", StringComparison.Ordinal));
    }

    // update-doctor: a failure that a later install of the same update (or any later cumulative
    // update) cleared is no longer listed, and repeated failures count as one with attempts.
    [Fact]
    public void UpdateDoctorListsOnlyUpdatesThatStillFail()
    {
        var day = new DateTime(2026, 3, 1);
        UpdateHistoryEntry Entry(int d, string title, string kb, UpdateResult result) =>
            new(day.AddDays(d), title, kb, UpdateOperation.Installation, result, result == UpdateResult.Failed ? unchecked((int)0x800F081F) : 0);
        var history = new[]
        {
            Entry(1, "2026-02 Cumulative Update for Windows 11 (KB5000001)", "KB5000001", UpdateResult.Failed),
            Entry(3, "2026-02 Cumulative Update for Windows 11 (KB5000001)", "KB5000001", UpdateResult.Failed),
            Entry(5, "Printer driver update", "KB5000002", UpdateResult.Failed),
            Entry(9, "2026-03 Cumulative Update for Windows 11 (KB5000003)", "KB5000003", UpdateResult.Succeeded),
        };

        var failed = UpdateDoctorModule.FailedUpdates(history);
        var failing = UpdateDoctorModule.StillFailing(history);

        Assert.Equal(2, failed.Count);
        Assert.Equal(2, failed.Single(f => f.First.Kb == "KB5000001").Attempts);
        Assert.Equal("KB5000002", Assert.Single(failing).First.Kb);
    }

    [Theory]
    [InlineData(0, 14, 3, 2, true)]
    [InlineData(7, 14, 3, 2, true)]
    [InlineData(7, 14, 3, 10, false)]
    [InlineData(0, 14, 2, 2, false)]
    [InlineData(0, 14, 5, 0.5, false)]
    public void UpdateDoctorComparesCrashRatesPerDay(int before, double beforeDays, int after, double afterDays, bool worse) =>
        Assert.Equal(worse, UpdateDoctorModule.LooksWorse(before, beforeDays, after, afterDays));

    // new-pc-setup: what is already there is not offered, catalogued trials are found, a busy
    // winget is tried once more, and a removal is judged by whether the app really went.
    [Fact]
    public async Task NewPcSetupPlansAndAppliesInstallsAndRemovals()
    {
        var host = new FakeSetupHost();
        var module = new NewPcSetupModule(host);

        var analysis = await module.AnalyzeAsync(Context(), CancellationToken.None);

        Assert.DoesNotContain(analysis.Changes, c => c.State is InstallOffer { Id: "Google.Chrome" });
        Assert.Contains(analysis.Findings, f => f.Group == NewPcSetupModule.AlreadyHereGroup && f.Label == "Google Chrome");
        Assert.Contains(analysis.Findings, f => f.Group == NewPcSetupModule.TrialsGroup && f.Label == "McAfee LiveSafe");
        var removal = Assert.Single(analysis.Changes, c => c.State is RemovalCandidate);
        Assert.Equal(RiskLevel.High, removal.Risk);
        Assert.All(analysis.Changes, c => Assert.False(c.Selected));

        var firefox = analysis.Changes.Single(c => c.State is InstallOffer { Id: "Mozilla.Firefox" });
        firefox.Selected = true;
        removal.Selected = true;
        var result = await module.ExecuteAsync(Context(), analysis, CancellationToken.None);

        Assert.Equal("Installed 1 program and removed 1 app.", result.Summary);
        Assert.Equal(2, host.FirefoxInstalls);
        Assert.True(result.Succeeded);
    }

    // new-pc-setup: a saved setup list ticks the same changes when it runs on the next computer.
    [Fact]
    public void SetupListTicksTheSameChangesOnTheNextComputer()
    {
        var chrome = AppCatalog.FindInstall("Google.Chrome")!;
        var offer = AppCatalog.FindRemoval("king.com.CandyCrushSaga_kgqvnymyfvs32")!;
        PlannedChange Removal(string version) => SetupPlanBuilder.RemovalChange(
            new RemovalCandidate(offer, AppxPackages.Parse($"king.com.CandyCrushSaga_{version}_x86__kgqvnymyfvs32")!));

        var list = SetupList.ToProcedure(" Shop build ", [SetupPlanBuilder.InstallChange(chrome), Removal("1.2.3.0")]);
        var step = Assert.Single(list.Steps);

        Assert.Equal("Shop build", list.Name);
        Assert.Equal("new-pc-setup", step.ModuleId);
        Assert.True(ChangeSelector.Ticks(step, SetupPlanBuilder.InstallChange(chrome), false, RiskLevel.Medium));
        Assert.True(ChangeSelector.Ticks(step, Removal("1.9.0.0"), false, RiskLevel.Medium));
        Assert.False(ChangeSelector.Ticks(step, SetupPlanBuilder.InstallChange(AppCatalog.FindInstall("VideoLAN.VLC")!), false, RiskLevel.Medium));
    }

    [Theory]
    [InlineData("king.com.CandyCrushSaga_1.2.3.0_x86__kgqvnymyfvs32", "king.com.CandyCrushSaga_kgqvnymyfvs32", null)]
    [InlineData("king.com.CandyCrushSaga_1.2.3.0_x86__aaaaaaaaaaaaa", "king.com.CandyCrushSaga_kgqvnymyfvs32", "Its package belongs to a different app.")]
    [InlineData("king.com.CandyCrushSaga_1.2.3_x86__kgqvnymyfvs32", "king.com.CandyCrushSaga_kgqvnymyfvs32", "Its package name was not one Windows would give.")]
    [InlineData("Microsoft.WindowsStore_22.0.0.0_x64__8wekyb3d8bbwe", "Microsoft.WindowsStore_8wekyb3d8bbwe", "It is not on the removal list.")]
    public void SetupRemovalsAreCheckedAgainstTheCatalogue(string fullName, string family, string? refusal)
    {
        var offer = AppCatalog.FindRemoval(family) ?? new RemovalOffer(family, "App", "Publisher", "9NBLGGH00000");
        var package = new PackageFullName(fullName, "x", "1", "x86", "", "p");

        Assert.Equal(refusal, SetupPlanBuilder.Validate(new RemovalCandidate(offer, package)));
        Assert.True(AppCatalog.IsProtected("Microsoft.WindowsStore_8wekyb3d8bbwe"));
    }

    [Theory]
    [InlineData(0, InstallOutcome.Installed)]
    [InlineData(3010, InstallOutcome.InstalledRestartNeeded)]
    [InlineData(WingetSetup.InstallAlreadyInstalled, InstallOutcome.AlreadyInstalled)]
    [InlineData(WingetSetup.InstallNoNetwork, InstallOutcome.TryAgain)]
    [InlineData(WingetSetup.InstallerProhibitsElevation, InstallOutcome.NeedsNormalAccount)]
    [InlineData(WingetSetup.InstallDiskFull, InstallOutcome.Failed)]
    public void WingetExitCodesAreClassified(int exitCode, InstallOutcome outcome)
    {
        Assert.Equal(outcome, WingetSetup.Classify(exitCode));
        Assert.Equal(outcome <= InstallOutcome.AlreadyInstalled, WingetSetup.IsDone(outcome));
    }

    // scam-shield: how worrying an extension is comes from where it came from and what it can reach.
    [Theory]
    [InlineData(ExtensionSource.LoadedByHand, false, true, 2, "Added by hand, not from the Chrome Web Store.")]
    [InlineData(ExtensionSource.OtherProgram, true, true, 2, "Added by another program and able to read every site you visit.")]
    [InlineData(ExtensionSource.Store, true, true, 1, null)]
    [InlineData(ExtensionSource.Store, true, false, 0, null)]
    [InlineData(ExtensionSource.Organization, false, true, 0, null)]
    public void ScamShieldRatesExtensionsByWhereTheyCameFrom(ExtensionSource source, bool allSites, bool enabled, int concern, string? reason)
    {
        var ext = new BrowserExtension("Google Chrome", "Default", "abc", "Helper", enabled, source, allSites, []);

        Assert.Equal(concern, ScamShieldModule.Concern(ext));
        Assert.Equal(reason, ScamShieldModule.WarningReason(ext));
    }

    // scam-shield: a remote-control browser extension is listed as a remote-access tool with the
    // plain warning, not as something an IT company set up.
    [Fact]
    public void ScamShieldListsRemoteDesktopExtensionsAsRemoteAccess()
    {
        var ext = new BrowserExtension("Microsoft Edge", "Default", "inomeogfingihgjfjlpeplalcfajhgai", "Chrome Remote Desktop", true, ExtensionSource.Store, false, []);

        var tool = Assert.Single(ScamShieldModule.RemoteExtensionTools([ext, ext with { Browser = "Google Chrome" }]));

        Assert.Equal("Chrome Remote Desktop browser extension in Microsoft Edge and Google Chrome", tool.DisplayName);
        Assert.StartsWith("Lets someone see and control this computer", ScamShieldModule.RemoteNote(tool, risky: false));
    }

    // privacy-toggles: the undo names what it put back.
    [Theory]
    [InlineData(new[] { "Tips" }, 0, "Put \"Tips\" back the way it was.")]
    [InlineData(new[] { "Tips", "Ads" }, 2, "Put \"Tips\" and \"Ads\" back the way they were. Put back 2 other settings.")]
    [InlineData(new string[0], 1, "Put back 1 other setting.")]
    [InlineData(new string[0], 0, "Nothing was put back.")]
    public void PrivacyUndoSaysWhatWasPutBack(string[] labels, int unnamed, string summary) =>
        Assert.Equal(summary, PrivacyToggleModule.UndoSummary(labels, unnamed));

    // health-check: quick machine recovery switched on is only good while the recovery environment can run.
    [Theory]
    [InlineData(FeatureState.On, true, FindingSeverity.Good, true)]
    [InlineData(FeatureState.On, false, FindingSeverity.Info, true)]
    [InlineData(FeatureState.NotAvailable, true, FindingSeverity.Info, false)]
    [InlineData(FeatureState.CouldNotCheck, null, FindingSeverity.Info, false)]
    public void HealthCheckGradesQuickMachineRecovery(FeatureState state, bool? winre, FindingSeverity severity, bool link)
    {
        var finding = HealthCheckModule.QuickMachineRecoveryFinding(new QuickMachineRecoveryStatus(state, "detail"), winre);

        Assert.Equal(severity, finding.Severity);
        Assert.Equal(link, finding.Link is not null);
    }

    private sealed class FakeDriveSystem : IDriveOptimizeSystem
    {
        private bool _scheduleOn;

        public List<string> Calls { get; } = [];

        public StorageReading? ReadStorage(ActionLogger logger, string moduleId) => new(
            [new RawVolume('C', "NTFS", 3, "", 500_000_000_000), new RawVolume('D', "NTFS", 3, "Data", 2_000_000_000_000)],
            [new RawPartition(0, 'C'), new RawPartition(1, 'D')],
            [new RawDisk(0, 17), new RawDisk(1, 11)],
            new Dictionary<string, int?> { ["0"] = 4, ["1"] = 3 });

        public Task<OptimizeOutcome> OptimizeAsync(char letter, OptimizeMode mode, CancellationToken cancellationToken)
        {
            Calls.Add($"{letter} {mode}");
            return Task.FromResult(new OptimizeOutcome(true, 0, null, null));
        }

        public Task<FragmentationOutcome> AnalyzeFragmentationAsync(char letter, CancellationToken cancellationToken) =>
            Task.FromResult(new FragmentationOutcome(true, 0, true, 25, null));

        public OptimizeSchedule ReadSchedule() =>
            new(true, _scheduleOn, 3, new DateTime(2026, 1, 1), 0, null, null);

        public string? SetScheduleEnabled(bool enabled)
        {
            Calls.Add(enabled ? "schedule on" : "schedule off");
            _scheduleOn = enabled;
            return null;
        }

        public Task<ProcessResult> RunFsutilAsync(string arguments, ModuleContext context, string moduleId, CancellationToken cancellationToken) =>
            Task.FromResult(new ProcessResult(0, "NTFS DisableDeleteNotify = 0  (Allows TRIM operations to be sent to the storage device)", "", false));

        public int? ReadTrimRegistryValue() => 0;

        public Task<RegistryBackupResult> BackupFileSystemKeyAsync(ModuleContext context, string moduleId, CancellationToken cancellationToken) =>
            throw new InvalidOperationException("TRIM is already on, so nothing should be backed up.");
    }

    private sealed class FakeSetupHost : INewPcSetupHost
    {
        private const string CandyFamily = "king.com.CandyCrushSaga_kgqvnymyfvs32";
        private bool _candyRemoved;

        public int FirefoxInstalls { get; private set; }

        public bool IsElevated() => true;

        public InteractiveUser ResolveUser(ActionLogger logger) => new("me", null, IsProcessUser: true, HiveLoaded: true, null);

        public string? LocateWinget(InteractiveUser user) => "winget";

        public string PowerShell => "powershell";

        public Task<ProcessResult> RunAsync(string file, string arguments, ActionLogger logger, string moduleId, TimeSpan timeout, CancellationToken cancellationToken)
        {
            int exit;
            if (arguments.StartsWith("list ", StringComparison.Ordinal))
            {
                exit = arguments.Contains("\"Google.Chrome\"", StringComparison.Ordinal) ? 0 : WingetSetup.NoApplicationsFound;
            }
            else if (arguments.Contains("\"Mozilla.Firefox\"", StringComparison.Ordinal))
            {
                // Another install is running the first time; the module waits and tries once more.
                exit = ++FirefoxInstalls == 1 ? WingetSetup.InstallInProgress : 0;
            }
            else
            {
                _candyRemoved = file == PowerShell && arguments.Contains("Remove-AppxPackage", StringComparison.Ordinal);
                exit = 0;
            }
            return Task.FromResult(new ProcessResult(exit, "", "", false));
        }

        public IReadOnlyList<string> PackagesInFamily(string familyName) =>
            familyName == CandyFamily && !_candyRemoved ? ["king.com.CandyCrushSaga_1.2.3.0_x86__kgqvnymyfvs32"] : [];

        public IReadOnlyList<UninstallEntry> UninstallEntries(InteractiveUser user, ActionLogger logger, string moduleId) =>
            [new UninstallEntry("McAfee LiveSafe", "16.0", "McAfee, LLC", null, null, false, null, null, "All users")];

        public Task PauseAsync(TimeSpan delay, CancellationToken cancellationToken) => Task.CompletedTask;
    }
}

/// <summary>The temp-cleanup test points the process's temp folder elsewhere, so nothing may run beside it.</summary>
[CollectionDefinition(nameof(TempFolderCollection), DisableParallelization = true)]
public sealed class TempFolderCollection
{
}

[Collection(nameof(TempFolderCollection))]
public sealed class TempCleanupTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "lv-temp-" + Guid.NewGuid().ToString("N"));
    private readonly string? _tmpdir = Environment.GetEnvironmentVariable("TMPDIR");
    private readonly ActionLogger _log;

    public TempCleanupTests()
    {
        Directory.CreateDirectory(_folder);
        _log = new ActionLogger(Path.Combine(_folder, "test.log"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("TMPDIR", _tmpdir);
        _log.Dispose();
        try { Directory.Delete(_folder, recursive: true); } catch (IOException) { }
    }

    // temp-cleanup: leftovers in the temp folder go; a link out of it is never followed.
    [Fact]
    public async Task TempCleanupClearsLeftoversButNeverFollowsALink()
    {
        var temp = Directory.CreateDirectory(Path.Combine(_folder, "tmp")).FullName;
        var outside = Directory.CreateDirectory(Path.Combine(_folder, "outside")).FullName;
        File.WriteAllText(Path.Combine(outside, "precious.txt"), "keep me");
        File.WriteAllText(Path.Combine(temp, "setup.log"), "12345");
        Directory.CreateDirectory(Path.Combine(temp, "old-installer"));
        File.WriteAllText(Path.Combine(temp, "old-installer", "a.bin"), "1234567890");
        Directory.CreateSymbolicLink(Path.Combine(temp, "link"), outside);
        Environment.SetEnvironmentVariable("TMPDIR", temp + Path.DirectorySeparatorChar);
        var context = new ModuleContext
        {
            Logger = _log,
            PathGuard = new SafePathGuard(_log),
            RegistryBackup = new RegistryBackupService(_log, DateTimeOffset.Now, Path.Combine(_folder, "backups")),
            Options = new Dictionary<string, string> { [TempCleanupModule.OptionMinimumAgeHours] = "0" },
        };
        var module = new TempCleanupModule();

        var analysis = await module.AnalyzeAsync(context, CancellationToken.None);
        var result = await module.ExecuteAsync(context, analysis, CancellationToken.None);

        Assert.Equal(2, analysis.Changes.Count);
        Assert.Equal(15, result.BytesReclaimed);
        Assert.DoesNotContain(Directory.EnumerateFileSystemEntries(temp), e => Path.GetFileName(e) != "link");
        Assert.True(File.Exists(Path.Combine(outside, "precious.txt")));
    }
}
