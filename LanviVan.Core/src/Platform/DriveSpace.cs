namespace LanviVan.Core.Platform;

/// <summary>
/// The free and total bytes of the drive a folder is on, as measured at one moment.
/// </summary>
/// <param name="FreeBytes">Bytes free for the current user.</param>
/// <param name="TotalBytes">The size of the drive.</param>
public sealed record DriveSpace(long FreeBytes, long TotalBytes);
