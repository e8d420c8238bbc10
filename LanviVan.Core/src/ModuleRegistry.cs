using LanviVan.Core.Abstractions;
using LanviVan.Core.Modules;

namespace LanviVan.Core;

/// <summary>Every tool of the program, in the order the pages list them.</summary>
public static class ModuleRegistry
{
    /// <summary>
    /// A new instance of every tool on each call. Constructors do no I/O, so this is cheap; the order
    /// is the catalogue order the App shows, and ids are unique ignoring case.
    /// </summary>
    public static IReadOnlyList<IToolModule> CreateAll() =>
    [
        new SystemSnapshotModule(),
        new HealthCheckModule(),
        new TempCleanupModule(),
        new SystemCleanupModule(),
        new BrowserCacheModule(),
        new DeepCleanupModule(),
        new SpaceMapModule(),
        new StartupManagerModule(),
        new PrivacyToggleModule(),
        new SecuritySweepModule(),
        new AppUpdateModule(),
        new CommonRepairsModule(),
        new NetworkResetModule(),
        new StartMenuRepairModule(),
        new DiskCheckModule(),
        new SystemFileRepairModule(),
        new WindowsUpdateRepairModule(),
        new UpdateDoctorModule(),
        new ScamShieldModule(),
        new MemoryDevicesModule(),
        new BootCheckModule(),
        new SlowPcCheckModule(),
        new PowerSettingsModule(),
        new DriveOptimizeModule(),
        new SystemInventoryModule(),
        new DriveHealthModule(),
        new BatteryReportModule(),
        new NetworkDiagnosticsModule(),
        new DeepStartupModule(),
        new CrashAnalyzerModule(),
        new EventTriageModule(),
        new DefenderScanModule(),
        new WhatsRunningModule(),
        new BrowserHijackModule(),
        new NewPcSetupModule(),
        new DriverUpdateModule(),
        new DriverInventoryModule(),
        new DriverBackupModule(),
        new MakerDriverToolModule(),
    ];

    /// <summary>The tools the one-click tune-up may run: each decides that itself (<see cref="TuneUpRunner.IsEligible"/>).</summary>
    public static IReadOnlyList<IToolModule> TuneUpModules() => CreateAll().Where(TuneUpRunner.IsEligible).ToList();
}
