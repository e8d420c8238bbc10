using Microsoft.Win32;

namespace LanviVan.Core.DriveOptimize;

/// <summary>
/// One raw fact about a volume, as the operating system reported it: the disk it lies on and its letter.
/// </summary>
public sealed record RawPartition(int DiskNumber, char Letter);

/// <summary>One raw fact about a physical disk, by its operating-system ordinal.</summary>
/// <param name="Number">The disk ordinal.</param>
/// <param name="BusType">
/// The reported bus type value, or <see langword="null"/> where it was not reported.
/// </param>
public sealed record RawDisk(int Number, int? BusType);

/// <summary>
/// Everything read off a host in one pass: its volumes, partitions, disks and physical media.
/// </summary>
public sealed record StorageReading(
    IReadOnlyList<RawVolume> Volumes,
    IReadOnlyList<RawPartition> Partitions,
    IReadOnlyList<RawDisk> Disks,
    IReadOnlyDictionary<string, int?> PhysicalMedia);

/// <summary>
/// What Task Scheduler held for LanviVan's one requested optimization task. Distinguishes a task that is
/// missing from one the operating system could not be asked about, so a failure is never shown as
/// &quot;not configured&quot;.
/// </summary>
public sealed record OptimizeSchedule(
    bool Found,
    bool? Enabled,
    int? State,
    DateTime? LastRun,
    int? LastResult,
    DateTime? NextRun,
    string? Error)
{
    /// <summary>LanviVan's one task is not registered on this host.</summary>
    public static OptimizeSchedule Missing => new(false, null, null, null, null, null, null);

    /// <summary>Task Scheduler could not be asked, for the reason given.</summary>
    public static OptimizeSchedule Unreadable(string error)
        => new(false, null, null, null, null, null, error);
}

/// <summary>
/// How the operating system currently handles TRIM, per filesystem. <see langword="null"/> means the setting
/// was not present, which must not be mistaken for it being off.
/// </summary>
public sealed record TrimReading(int? Ntfs, int? Refs);

/// <summary>
/// What happened when the optimize action was requested. <see cref="StoppedWaiting"/> records that LanviVan
/// gave up waiting; it says nothing about the operating system, which may still finish on its own, and a
/// timeout must never be reported as a result it did not produce.
/// </summary>
public sealed record OptimizeOutcome(
    bool Reached,
    uint? ReturnValue,
    string? ExtendedStatus,
    string? Error,
    bool StoppedWaiting = false)
{
    /// <summary>
    /// The optimize request was rejected before it began. No optimize ran, so nothing here can say the
    /// volume is optimized.
    /// </summary>
    public static OptimizeOutcome Failed(string error) => new(false, null, null, error);

    /// <summary>
    /// LanviVan stopped waiting. The operating system may still finish the optimize on its own; nothing here
    /// reports that it did.
    /// </summary>
    public static OptimizeOutcome Stopped => new(false, null, null, "Stopped waiting", StoppedWaiting: true);

    /// <summary>
    /// True only when the request was reached, reported success and the operation was not abandoned.
    /// </summary>
    public bool Succeeded => Reached && ReturnValue == 0 && !StoppedWaiting;
}
