using LanviVan.Core.Abstractions;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;
using LanviVan.Core.Safety;

namespace LanviVan.Core.DriveOptimize;

/// <summary>
/// The Windows side of the drive optimiser, kept behind an interface so the module's decisions
/// stay apart from WMI, Task Scheduler and the registry.
/// </summary>
internal interface IDriveOptimizeSystem
{
    /// <summary>Reads volumes, partitions, disks and media types; null when any of the WMI queries fails.</summary>
    StorageReading? ReadStorage(ActionLogger logger, string moduleId);

    /// <summary>Runs one optimisation pass on a drive letter.</summary>
    Task<OptimizeOutcome> OptimizeAsync(char letter, OptimizeMode mode, CancellationToken cancellationToken);

    /// <summary>Asks Windows how fragmented a drive is.</summary>
    Task<FragmentationOutcome> AnalyzeFragmentationAsync(char letter, CancellationToken cancellationToken);

    /// <summary>Reads the scheduled "Optimize drives" task.</summary>
    OptimizeSchedule ReadSchedule();

    /// <summary>Switches the scheduled task on or off; returns the error text, or null on success.</summary>
    string? SetScheduleEnabled(bool enabled);

    /// <summary>Runs fsutil with the given arguments.</summary>
    Task<ProcessResult> RunFsutilAsync(string arguments, ModuleContext context, string moduleId, CancellationToken cancellationToken);

    /// <summary>The DisableDeleteNotification DWORD, or null when absent or unreadable.</summary>
    int? ReadTrimRegistryValue();

    /// <summary>Exports the FileSystem key before TRIM is changed.</summary>
    Task<RegistryBackupResult> BackupFileSystemKeyAsync(ModuleContext context, string moduleId, CancellationToken cancellationToken);
}
