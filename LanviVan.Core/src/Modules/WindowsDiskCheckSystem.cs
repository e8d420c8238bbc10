using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Platform;
using LanviVan.Core.Safety;
namespace LanviVan.Core.Modules;
/// <summary>Real <see cref="IDiskCheckSystem"/> over Windows.</summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsDiskCheckSystem : IDiskCheckSystem
{
    /// <summary>The Session Manager key the boot scan lives under, backed up before any change to it.</summary>
    private const string SessionManagerKey =
        @"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager";

    /// <summary>
    /// The ten-minute limit covers a check that runs now on an idle drive; a drive in use only gets
    /// scheduled.
    /// </summary>
    public Task<ProcessResult> RunChkdskAsync(string drive, ModuleContext context, string moduleId,
        CancellationToken cancellationToken)
        => ProcessRunner.RunAsync(DiskCheckModule.Chkdsk, $"{drive} /f", context.Logger, moduleId,
            TimeSpan.FromMinutes(10), cancellationToken,
            // chkdsk will not repair a drive in use, so it answers "the drive cannot be locked" and
            // asks to run the check at the next restart. Answering Y accepts exactly that.
            stdin: "Y\r\n");

    /// <summary>
    /// /x drops the drive from the boot-time automatic check.
    /// </summary>
    public Task<ProcessResult> RunChkntfsExcludeAsync(string drive, ModuleContext context, string moduleId,
        CancellationToken cancellationToken)
        => ProcessRunner.RunAsync(DiskCheckModule.Chkntfs, $"/x {drive}", context.Logger, moduleId,
            TimeSpan.FromMinutes(2), cancellationToken);

    public CimCall ScheduleChkdskViaWmi(string drive) => VolumeCheck.ScheduleChkdsk(drive);

    public CimCall OfflineScanAndFixViaWmi(string drive) => VolumeCheck.OfflineScanAndFix(drive);

    public CimCall ExcludeFromAutoChkViaWmi(IReadOnlyCollection<string> drives)
        => VolumeCheck.ExcludeFromAutoChk(drives);

    /// <summary>
    /// Reads the current BootExecute value, which is where the boot scan is set, so callers can
    /// compare it before and after a change.
    /// </summary>
    public string[] BootExecute() => DiskCheckModule.CurrentBootExecute();

    public bool? DirtyBit(string drive) => VolumeCheck.DirtyBit(drive);

    /// <summary>
    /// Returns false when the export fails, so callers can stop before touching the Session Manager
    /// key without a copy.
    /// </summary>
    public async Task<bool> BackupSessionManagerAsync(ModuleContext context, string moduleId,
        CancellationToken cancellationToken)
    {
        RegistryBackupResult backup = await context.RegistryBackup
            .ExportAsync(SessionManagerKey, moduleId, cancellationToken).ConfigureAwait(false);
        return backup.Succeeded;
    }
}
