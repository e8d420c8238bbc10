using LanviVan.Core.Abstractions;

namespace LanviVan.Core.Platform;

/// <summary>
/// Decides how much free space a volume has and whether that is worth saying.
/// </summary>
/// <remarks>
/// Two limits are used, not one: an absolute amount free and a share of the drive. The drive
/// Windows runs from is judged mainly by the absolute amounts, so it keeps room for large
/// updates; another drive is only called low or critical when both the amount and the share
/// free are small.
/// </remarks>
public static class DiskSpace
{
    /// <summary>One gigabyte, where a gigabyte here is 2^30 bytes.</summary>
    public const long GiB = 1L * 1024 * 1024 * 1024;

    /// <summary>Below this much free the system drive is critical, and another drive is if its share free is also below <see cref="CriticalPercent"/>.</summary>
    public const long CriticalFloor = 10 * GiB;

    /// <summary>Below this much free the drive Windows runs from is low.</summary>
    public const long UpdateRoom = 20 * GiB;

    /// <summary>Below this much free a drive is low if its share free is also below <see cref="LowPercent"/>.</summary>
    public const long LowFloor = 25 * GiB;

    /// <summary>Below this share free, with less than <see cref="LowFloor"/> free, a drive is low.</summary>
    public const double LowPercent = 10;

    /// <summary>Below this share free, with less than <see cref="CriticalFloor"/> free, a drive other than the system drive is critical.</summary>
    public const double CriticalPercent = 5;

    /// <summary>
    /// Classifies free space on a volume.
    /// </summary>
    /// <param name="freeBytes">Free space, in bytes.</param>
    /// <param name="totalBytes">The volume's size, if known. Without it only the absolute limits apply.</param>
    /// <param name="isSystemDrive"><c>true</c> for the drive Windows is installed on, which gets the larger allowance.</param>
    public static FreeSpaceLevel Classify(long freeBytes, long? totalBytes, bool isSystemDrive)
    {
        // A negative free figure is treated as zero so no level is computed from it.
        freeBytes = Math.Max(0, freeBytes);
        // Share free as a percentage, e.g. 30 GiB free of 500 GiB is 6; with no or zero total it
        // is null and every percent test fails.
        double? free = totalBytes is > 0 ? freeBytes * 100.0 / totalBytes.Value : null;

        if (isSystemDrive)
        {
            // The system drive is critical under 10 GiB free whatever its size, and low under 20
            // GiB.
            if (freeBytes < CriticalFloor) return FreeSpaceLevel.Critical;
            if (freeBytes < UpdateRoom) return FreeSpaceLevel.Low;
            // Between 20 and 25 GiB free the system drive is low only when under 10% is free.
            if (freeBytes < LowFloor && free is < LowPercent) return FreeSpaceLevel.Low;
            return FreeSpaceLevel.Fine;
        }

        // A non-system drive is critical only with under 10 GiB and under 5% free; e.g. 8 GiB free
        // of 100 GiB is 8% and so only low.
        if (freeBytes < CriticalFloor && free is < CriticalPercent) return FreeSpaceLevel.Critical;
        // Without a known total a non-system drive never leaves Fine, because both tests need the
        // share.
        if (freeBytes < LowFloor && free is < LowPercent) return FreeSpaceLevel.Low;
        return FreeSpaceLevel.Fine;
    }

    /// <summary>How a finding about this <paramref name="level"/> of room should be shown.</summary>
    public static FindingSeverity SeverityOf(FreeSpaceLevel level) => level switch
    {
        FreeSpaceLevel.Low => FindingSeverity.Warning,
        FreeSpaceLevel.Critical => FindingSeverity.Problem,
        _ => FindingSeverity.Good,
    };

    /// <summary>
    /// A short explanation of a level that should be shown, or <c>null</c> where nothing should be.
    /// </summary>
    public static string? Explain(FreeSpaceLevel level, bool isSystemDrive) => level switch
    {
        FreeSpaceLevel.Critical when isSystemDrive =>
            "Windows needs room to install its larger updates, and slows down when the drive it runs from is nearly full.",

        FreeSpaceLevel.Low when isSystemDrive =>
            "Enough for now, but tight for Windows' larger updates.",

        FreeSpaceLevel.Critical =>
            "This drive is nearly full. Programs that save to it may start to fail.",

        FreeSpaceLevel.Low =>
            "This drive is getting full.",

        _ => null,
    };

    /// <summary>
    /// Whether a root is the drive Windows is installed on.
    /// </summary>
    /// <remarks>
    /// Taken from the Windows folder rather than from the environment's <c>SystemDrive</c>, which a
    /// process can inherit from somewhere else entirely.
    /// </remarks>
    public static bool IsSystemDrive(string root)
    {
        if (string.IsNullOrWhiteSpace(root)) return false;

        string systemRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "";
        if (string.IsNullOrWhiteSpace(systemRoot)) return false;

        // Trailing backslashes are dropped on both sides, so "C:" and "C:\" compare equal,
        // ignoring case.
        return string.Equals(root.Trim().TrimEnd('\\'), systemRoot.TrimEnd('\\'),
            StringComparison.OrdinalIgnoreCase);
    }
}
