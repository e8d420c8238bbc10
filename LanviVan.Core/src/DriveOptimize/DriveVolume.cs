namespace LanviVan.Core.DriveOptimize;

/// <summary>
/// One volume as Brightfix understood it.
/// </summary>
/// <param name="Letter">The drive letter, without the colon.</param>
/// <param name="FileSystem">For example NTFS, ReFS, FAT32 or exFAT. Null when Windows did not say.</param>
/// <param name="Label">The volume label, which is often empty.</param>
/// <param name="SizeBytes">The volume size. Null when Windows did not say.</param>
/// <param name="Kind">What kind of hardware.</param>
/// <param name="External">Whether the drive plugs in from outside.</param>
/// <param name="KindDetail">How the kind was reached, for example where there was only a rotation speed.</param>
public sealed record DriveVolume(
    char Letter,
    string? FileSystem,
    string? Label,
    long? SizeBytes,
    DriveKind Kind,
    bool External,
    string KindDetail)
{
    /// <summary>
    /// The drive as Windows writes it.
    /// </summary>
    public string Drive => $"{Letter}:";

    /// <summary>
    /// True only when the base file system is NTFS.
    /// </summary>
    public bool IsNtfs => string.Equals(FileSystem, "NTFS", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True for ReFS.
    /// </summary>
    public bool IsRefs => string.Equals(FileSystem, "ReFS", StringComparison.OrdinalIgnoreCase);
}
