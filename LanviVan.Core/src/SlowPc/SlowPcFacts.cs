using LanviVan.Core.Platform;

namespace LanviVan.Core.SlowPc;

/// <summary>
/// The standing facts the rules read: full memory, where Windows lives, what
/// the system drive is, and free space. Distinct from <see cref="SlowPcSample"/>
/// (one in-run reading).
/// </summary>
/// <remarks>
/// <see cref="SystemDiskIsHdd"/> is <c>null</c> where the seek-overhead probe
/// was unavailable — that <em>disables</em> the HDD rule, never fires it: an
/// unbacked classification must not be asserted as a rotational disk.
/// </remarks>
public sealed record SlowPcFacts
{
    /// <summary>
    /// Total installed physical memory in bytes; null where it could not be read, not zero.
    /// </summary>
    public long? MemoryBytes { get; init; }

    /// <summary>Where Windows lives — <c>X:</c>, no slash. Defaults to <c>C:</c>.</summary>
    public string SystemDrive { get; init; } = "C:";

    /// <summary>
    /// Null leaves the HDD rule unfired, never fired: only a probe result may assert rotational.
    /// </summary>
    public bool? SystemDiskIsHdd { get; init; }

    /// <summary>A reboot is already pending — noted, never suggested.</summary>
    public bool RestartPending { get; init; }

    /// <summary>The system drive's free bytes. <c>null</c> where the drive could not be read.</summary>
    public long? SystemFreeBytes { get; init; }

    /// <summary>
    /// The banded reading of SystemFreeBytes; null where no free-space figure exists to band.
    /// </summary>
    public FreeSpaceLevel? SystemFreeLevel { get; init; }

    /// <summary>Everything unmeasured — the fallback when the host supplied none.</summary>
    public static SlowPcFacts Unknown { get; } = new();
}
