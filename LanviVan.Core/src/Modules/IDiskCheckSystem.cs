using LanviVan.Core.Abstractions;
using LanviVan.Core.Platform;

namespace LanviVan.Core.Modules;

/// <summary>
/// The Windows side of the disk check: chkdsk, chkntfs, the Win32_Volume methods, the BootExecute
/// value and the dirty bit, kept behind an interface so the module's decisions stay apart from them.
/// </summary>
internal interface IDiskCheckSystem
{
    /// <summary>Runs chkdsk /f on the drive, agreeing to schedule it when the drive is in use.</summary>
    Task<ProcessResult> RunChkdskAsync(string drive, ModuleContext context, string moduleId, CancellationToken cancellationToken);

    /// <summary>Runs chkntfs /x to drop the drive from the boot-time check.</summary>
    Task<ProcessResult> RunChkntfsExcludeAsync(string drive, ModuleContext context, string moduleId, CancellationToken cancellationToken);

    /// <summary>Schedules a check through Win32_Volume.Chkdsk.</summary>
    CimCall ScheduleChkdskViaWmi(string drive);

    /// <summary>Asks for an offline scan and fix through MSFT_Volume.Repair.</summary>
    CimCall OfflineScanAndFixViaWmi(string drive);

    /// <summary>Drops drives from the boot-time check through Win32_Volume.ExcludeFromAutoChk.</summary>
    CimCall ExcludeFromAutoChkViaWmi(IReadOnlyCollection<string> drives);

    /// <summary>The Session Manager BootExecute value, or null when it cannot be read.</summary>
    string[]? BootExecute();

    /// <summary>Whether the drive's dirty bit is set; null when it cannot be told.</summary>
    bool? DirtyBit(string drive);

    /// <summary>Exports the Session Manager key; false when the copy could not be made.</summary>
    Task<bool> BackupSessionManagerAsync(ModuleContext context, string moduleId, CancellationToken cancellationToken);
}
