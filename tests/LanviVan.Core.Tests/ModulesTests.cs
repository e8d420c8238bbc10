/*
 * Tests tool modules mostly through static helpers that turn gathered data into findings, plans
 * and summaries, and a few through AnalyzeAsync and ExecuteAsync. Those few receive injected
 * delegates or hosts in place of the real machine: restart state, drive space, or a setup host
 * that answers by command text. Context() and Folder come from TempFolderTest and give each test a
 * run context and its own folder. The temp-cleanup tests change TMPDIR for the whole process, so
 * they sit in a collection that runs alone and restore the variable in Dispose.
 */
using LanviVan.Core.Abstractions;
using LanviVan.Core.Hardware;
using LanviVan.Core.DriveOptimize;
using LanviVan.Core.Logging;
using LanviVan.Core.Modules;
using LanviVan.Core.Platform;
using LanviVan.Core.Procedures;
using LanviVan.Core.Safety;
using LanviVan.Core.Setup;
using LanviVan.Core.Technician;

namespace LanviVan.Core.Tests;

public sealed class ModulesTests : TempFolderTest
{
    // repair-disk-check, repair-system-files, repair-windows-update: nothing is checked or offered while
    // Windows waits for a restart.
    [Theory]
    [InlineData("repair-disk-check")]
    [InlineData("repair-system-files")]
    [InlineData("repair-windows-update")]
    public async Task RepairToolsWaitForAPendingRestart(string id)
    {
        // Only the servicing flag is set, and that alone must block all three modules.
        Func<RestartState> pending = () => new RestartState(ServicingRestartPending: true, UpdateRestartRequired: false);
        // The default arm covers the Windows Update repair id.
        IToolModule module = id switch
        {
            "repair-disk-check" => new DiskCheckModule(pending),
            "repair-system-files" => new SystemFileRepairModule(pending),
            _ => new WindowsUpdateRepairModule(pending),
        };

        var analysis = await module.AnalyzeAsync(Context(), CancellationToken.None);

        Assert.Equal(id, module.Id);
        Assert.Empty(analysis.Changes);
        // The analysis offers no changes and carries a blocked reason that ProcedureRunner reads
        // as waiting for a restart.
        Assert.True(ProcedureRunner.IsWaitingForRestart(analysis.BlockedReason));
    }

    // browser-cache: a profile's caches are found and measured; they are only ticked when the drive
    // is short of room or the profile's caches are over their cap, since browsers reuse them to load pages faster.
    [Theory]
    [InlineData(500, 2L * 1024 * 1024 * 1024, false)]
    [InlineData(2, 2L * 1024 * 1024 * 1024, true)]
    [InlineData(500, 5000, true)]
    public async Task BrowserCacheTicksCachesOnlyWhenTheDriveIsShortOfRoom(long freeGiB, long capBytes, bool ticked)
    {
        // The profile holds two cache folders, which become the two changes, and a Bookmarks file
        // that must never be offered.
        var profile = Path.Combine(Folder, "local", @"Google\Chrome\User Data", "Default");
        Directory.CreateDirectory(Path.Combine(profile, "Cache"));
        Directory.CreateDirectory(Path.Combine(profile, "GPUCache"));
        File.WriteAllText(Path.Combine(profile, "Cache", "data_1"), new string('x', 4096));
        File.WriteAllText(Path.Combine(profile, "GPUCache", "data_0"), new string('x', 1024));
        File.WriteAllText(Path.Combine(profile, "Bookmarks"), "{}");
        // Cases: 500 GiB free with a 2 GiB cap leaves the 5120 bytes of cache (4096 + 1024) under
        // the cap, so nothing is ticked. With 2 GiB free the drive is short, so both caches are
        // ticked. A 5000-byte cap is under the 5120 bytes, so both are ticked even with room to
        // spare.
        var space = new DriveSpace(freeGiB * DiskSpace.GiB, 1000 * DiskSpace.GiB);
        // The drive-space function ignores its argument and returns the fixed space above.
        var module = new BrowserCacheModule(Path.Combine(Folder, "local"), () => [], _ => space, capBytes);

        var analysis = await module.AnalyzeAsync(Context(), CancellationToken.None);

        Assert.Equal(2, analysis.Changes.Count);
        Assert.All(analysis.Changes, c => Assert.Equal(ticked, c.Selected));
        Assert.DoesNotContain(analysis.Changes, c => c.Target.EndsWith("Bookmarks", StringComparison.Ordinal));
        // The summary says "Not ticked" exactly when the caches were left unticked.
        Assert.Equal(!ticked, analysis.Summary.Contains("Not ticked", StringComparison.Ordinal));
    }

    // update-doctor: a failure that a later install of the same update (or any later cumulative
    // update) cleared is no longer listed, and repeated failures count as one with attempts.
    [Fact]
    public void UpdateDoctorListsOnlyUpdatesThatStillFail()
    {
        // Failures carry a fixed error code and successes carry 0; the code is not what these
        // assertions check.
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

        // FailedUpdates groups the two failures of KB5000001 into one entry with 2 attempts, so
        // two entries result. StillFailing drops that group because a cumulative update succeeded
        // on day 9. Only the printer driver failure from day 5 remains.
        var failed = UpdateDoctorModule.FailedUpdates(history);
        var failing = UpdateDoctorModule.StillFailing(history);

        Assert.Equal(2, failed.Count);
        Assert.Equal(2, failed.Single(f => f.First.Kb == "KB5000001").Attempts);
        Assert.Equal("KB5000002", Assert.Single(failing).First.Kb);
    }

    /// <summary>
    /// Rates per day: 0/14 against 3/2 = 1.5 and 0.5 against 1.5 look worse, and 0.5 against 0.3
    /// does not. Two crashes in two days, or five in half a day, do not count as worse even though
    /// the rate rose.
    /// </summary>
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
        // The fake host reports the browser already installed and one catalogued trial. One
        // removable game package is found and comes back High risk. Nothing is preselected.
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
        // The other browser's first install answers InstallInProgress and the retry succeeds, so
        // the host counts two installs. The removal counts only because PackagesInFamily is empty
        // after the PowerShell call.
        var result = await module.ExecuteAsync(Context(), analysis, CancellationToken.None);

        Assert.Equal("Installed 1 program and removed 1 app.", result.Summary);
        Assert.Equal(2, host.FirefoxInstalls);
        Assert.True(result.Succeeded);
    }

    // new-pc-setup: a saved setup list ticks the same changes when it runs on the next computer.
    [Fact]
    public void SetupListTicksTheSameChangesOnTheNextComputer()
    {
        // A saved list trims its name and becomes a single new-pc-setup step. The removal is still
        // ticked at another version, so it is matched by package family, not full name. An install
        // not on the list is not ticked.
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
        // Families missing from the catalogue get an ad hoc offer so Validate can be asked about
        // them.
        var offer = AppCatalog.FindRemoval(family) ?? new RemovalOffer(family, "App", "Publisher", "9NBLGGH00000");
        var package = new PackageFullName(fullName, "x", "p");

        // Null means accepted. Otherwise the refusal text explains why: another publisher id, a
        // three-part version, or a family not on the removal list.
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
        // IsDone relies on enum order: only outcomes up to AlreadyInstalled count as done, which
        // here are exit codes 0, 3010 and InstallAlreadyInstalled.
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
        // Hand-loaded, or added by another program with all-site access, gives concern 2 and a
        // warning. A store extension with all-site access gives 1 while enabled and 0 when off. An
        // organization extension gives 0.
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

        // A copy of the same extension in a second browser merges into one tool whose name lists
        // both browsers in order.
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
        // Switched on is Good only when the recovery environment can run, and otherwise Info. A
        // link appears only while the feature is on.
        var finding = HealthCheckModule.QuickMachineRecoveryFinding(new QuickMachineRecoveryStatus(state, "detail"), winre);

        Assert.Equal(severity, finding.Severity);
        Assert.Equal(link, finding.Link is not null);
    }

    // app-updates: winget's table is cut by display width, so a wide name does not shift the columns,
    // and programs that need an explicit target are kept apart.
    [Fact]
    public void AppUpdatesReadWingetsTablesByDisplayWidth()
    {
        // The wide name's characters take two display columns each, so slicing by character count
        // would shift the columns that follow. The footer and blank line are not rows, and the
        // second table holds the explicit-target packages.
        const string output = """
            Name               Id                     Version   Available  Source
            ---------------------------------------------------------------------
            Notepad++          Notepad++.Notepad++    8.6.0     8.7.1      winget
            微信               Tencent.WeChat         3.9       4.0        winget
            2 upgrades available.

            The following packages have an upgrade available, but require explicit targeting for upgrade:
            Name  Id         Version  Available  Source
            -------------------------------------------
            Zoom  Zoom.Zoom  5.0      6.0        winget
            """;

        var table = AppUpdateModule.ParseUpgradeOutput(output);

        // Upgradable keeps output order, which Reverse flips to match the expected list.
        Assert.Equal([("微信", "Tencent.WeChat", "4.0"), ("Notepad++", "Notepad++.Notepad++", "8.7.1")],
            table.Upgradable.Select(r => (r.Name, r.PackageId, r.AvailableVersion)).Reverse());
        Assert.Equal("Zoom.Zoom", Assert.Single(table.NeedsExplicitTarget).PackageId);
        Assert.Empty(table.Warnings);
    }

    // repair-common: clearing the print queue says what was removed, what Windows still held, and the restart.
    [Theory]
    [InlineData(0, 0, 0, true, "The print queue was already empty. The print service was restarted.")]
    [InlineData(1, 1, 0, false, "Removed 1 stuck document from the print queue.")]
    [InlineData(2, 0, 2, true, "Could not remove 2 stuck documents because Windows was still using them. The print service was restarted.")]
    [InlineData(3, 2, 1, false, "Removed 2 stuck documents. Could not remove 1 more because Windows was still using it.")]
    public void PrintQueueClearingSaysWhatBecameOfEachDocument(int before, int removed, int left, bool restarted, string expected) =>
        Assert.Equal(expected, CommonRepairsModule.DescribePrintQueue(before, removed, left, restarted));

    // repair-start-menu: a Start package Windows reports broken is offered for registering again,
    // suggested but not ticked, beside the restart that also starts a stopped search service.
    [Fact]
    public void StartMenuRepairOffersToRegisterABrokenPackageAgain()
    {
        const string startFolder = @"C:\Windows\SystemApps\Microsoft.Windows.StartMenuExperienceHost_cw5n1h2txyewy";
        // Arguments: build number, the signed-in user, a Start package reported "Modified" beside
        // a healthy search package, the manifest file that exists, one running Start process, a
        // stopped search service and no pending restart.
        var snapshot = new StartMenuRepairModule.StartMenuSnapshot(
            22631,
            new InteractiveUser("sam", null, IsProcessUser: true, HiveLoaded: true, null),
            new StartMenuRepairModule.PackageQuery(
            [
                new(StartMenuRepairModule.StartPackage, "10.0.1", "Modified", startFolder),
                new(StartMenuRepairModule.SearchPackageWindows11, "10.0.1", "Ok", @"C:\Windows\SystemApps\Search"),
            ], null),
            new HashSet<string> { Path.Combine(startFolder, "AppxManifest.xml") },
            new Dictionary<string, int> { [StartMenuRepairModule.StartProcess] = 1 },
            new ServiceSnapshot("WSearch", "Windows Search", ServiceState.Stopped, "Automatic"),
            RestartState.None);

        var plan = StartMenuRepairModule.BuildPlan(snapshot);

        Assert.Equal("Windows reports a problem with the Start menu or search. Registering them again is the fix.", plan.Summary);
        // The first change is the restart that also starts the stopped service, ticked but not
        // marked suggested. The second re-registers from the manifest, suggested but left
        // unticked.
        Assert.Equal([(true, false), (false, true)], plan.Changes.Select(c => (c.Selected, c.Suggested)));
        Assert.EndsWith("; start service WSearch", plan.Changes[0].Target);
        Assert.Contains("AppxManifest.xml", plan.Changes[1].Target);
    }

    // system-snapshot: memory runs at its slowest stick's speed, and each stick is listed with its size.
    [Fact]
    public void SystemSnapshotSaysMemoryRunsAtItsSlowestStick()
    {
        // Both sticks hold 8 GiB (8L << 30 bytes) and are rated 3200. The fifth argument is the
        // speed each one runs at, so the slowest, 2666, sets the overall value.
        var (value, detail) = SystemSnapshotModule.DescribeSticks(
        [
            new DimmInfo("BANK 0", "DIMM A", 8L << 30, 3200, 3200, 26, null, "Maker"),
            new DimmInfo("BANK 1", "DIMM B", 8L << 30, 3200, 2666, 26, null, "Maker"),
        ]);

        Assert.Equal("2 installed, running at 2666 MT/s", value);
        // A stick running below its rated speed gets "(standard ...)" added to its detail line.
        Assert.Equal(["BANK 0 DIMM A: 8 GB at 3200 MT/s", "BANK 1 DIMM B: 8 GB at 2666 MT/s (standard 3200 MT/s)"],
            detail!.Split(Environment.NewLine));
    }

    /// <summary>
    /// RunAsync answers by command text. A "list" query finds only the browser that is already
    /// installed. The other browser's install is busy once and then succeeds. Any other command
    /// succeeds and records whether it was a PowerShell Remove-AppxPackage.
    /// </summary>
    private sealed class FakeSetupHost : INewPcSetupHost
    {
        private const string CandyFamily = "king.com.CandyCrushSaga_kgqvnymyfvs32";
        /// <summary>
        /// Set by each command outside the list and install branches, so it reflects the most
        /// recent such call.
        /// </summary>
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

        /// <summary>
        /// The game package exists until a removal call has run.
        /// </summary>
        public IReadOnlyList<string> PackagesInFamily(string familyName) =>
            familyName == CandyFamily && !_candyRemoved ? ["king.com.CandyCrushSaga_1.2.3.0_x86__kgqvnymyfvs32"] : [];

        /// <summary>
        /// A single uninstall entry, which the catalogue lists as a trial.
        /// </summary>
        public IReadOnlyList<UninstallEntry> UninstallEntries(InteractiveUser user, ActionLogger logger, string moduleId) =>
            [new UninstallEntry("McAfee LiveSafe", "16.0", "McAfee, LLC", null, null, false, null, null, "All users")];

        /// <summary>
        /// Returns at once, so the module's wait before retrying a busy install costs no time.
        /// </summary>
        public Task PauseAsync(TimeSpan delay, CancellationToken cancellationToken) => Task.CompletedTask;
    }
}

/// <summary>The temp-cleanup test points the process's temp folder elsewhere, so nothing may run beside it.</summary>
[CollectionDefinition(nameof(TempFolderCollection), DisableParallelization = true)]
public sealed class TempFolderCollection
{
}

/// <summary>
/// Changes TMPDIR for the whole process, so it runs in the collection with parallelization
/// disabled.
/// </summary>
[Collection(nameof(TempFolderCollection))]
public sealed class TempCleanupTests : TempFolderTest
{
    /// <summary>
    /// Captured when the test object is built, so Dispose can put back the value the process had.
    /// </summary>
    private readonly string? _tmpdir = Environment.GetEnvironmentVariable("TMPDIR");

    public override void Dispose()
    {
        // Restored before base.Dispose runs, whether or not the test passed.
        Environment.SetEnvironmentVariable("TMPDIR", _tmpdir);
        base.Dispose();
    }

    // temp-cleanup: leftovers in the temp folder go; a link out of it is never followed.
    [Fact]
    public async Task TempCleanupClearsLeftoversButNeverFollowsALink()
    {
        // Inside the temp folder: a 5-byte log, a folder holding a 10-byte file, and a symbolic
        // link to a folder outside that must survive.
        var temp = Directory.CreateDirectory(Path.Combine(Folder, "tmp")).FullName;
        var outside = Directory.CreateDirectory(Path.Combine(Folder, "outside")).FullName;
        File.WriteAllText(Path.Combine(outside, "precious.txt"), "keep me");
        File.WriteAllText(Path.Combine(temp, "setup.log"), "12345");
        Directory.CreateDirectory(Path.Combine(temp, "old-installer"));
        File.WriteAllText(Path.Combine(temp, "old-installer", "a.bin"), "1234567890");
        Directory.CreateSymbolicLink(Path.Combine(temp, "link"), outside);
        // On Unix, .NET's Path.GetTempPath reads TMPDIR, which points the process temp folder at
        // the test folder.
        Environment.SetEnvironmentVariable("TMPDIR", temp + Path.DirectorySeparatorChar);
        // A minimum age of 0 hours lets the files written moments ago count as leftovers.
        var context = Context(new Dictionary<string, string> { [TempCleanupModule.OptionMinimumAgeHours] = "0" });
        var module = new TempCleanupModule();

        var analysis = await module.AnalyzeAsync(context, CancellationToken.None);
        var result = await module.ExecuteAsync(context, analysis, CancellationToken.None);

        // Two changes, the log and the folder; the link is not offered. 5 + 10 = 15 bytes
        // reclaimed.
        Assert.Equal(2, analysis.Changes.Count);
        Assert.Equal(15, result.BytesReclaimed);
        // Only the link itself may remain in the temp folder, and the file it points to must still
        // exist.
        Assert.DoesNotContain(Directory.EnumerateFileSystemEntries(temp), e => Path.GetFileName(e) != "link");
        Assert.True(File.Exists(Path.Combine(outside, "precious.txt")));
    }
}
