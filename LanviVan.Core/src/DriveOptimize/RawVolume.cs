namespace LanviVan.Core.DriveOptimize;

/// <summary>
/// A volume exactly as Windows named it, before Brightfix has decided
/// what kind of drive it is.
/// </summary>
/// <param name="Letter">The drive letter.</param>
/// <param name="FileSystem">MSFT_Volume.FileSystem, for example NTFS.</param>
/// <param name="DriveType">MSFT_Volume.DriveType.</param>
/// <param name="Label">MSFT_Volume.FileSystemLabel.</param>
/// <param name="SizeBytes">MSFT_Volume.Size.</param>
public sealed record RawVolume(
    char Letter,
    string? FileSystem,
    int? DriveType,
    string? Label,
    long? SizeBytes);
