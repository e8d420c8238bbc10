namespace LanviVan.Core.Platform;

/// <summary>
/// How worrying the free space on a drive is, as <see cref="DiskSpace.Classify"/> judges it.
/// </summary>
/// <remarks>
/// The order matters: the watchdog compares levels with <c>&gt;</c> and <c>&lt;</c> to tell a drive
/// that got fuller from one that got emptier, so each member is worse than the one before. The
/// names are stored in watchdog.json, and <see cref="Fine"/> is zero so a baseline with no level
/// read back means nothing to say.
/// </remarks>
public enum FreeSpaceLevel
{
    /// <summary>Enough room.</summary>
    Fine,

    /// <summary>Getting full: worth freeing some space soon.</summary>
    Low,

    /// <summary>Almost full: updates and programs may start to fail.</summary>
    Critical,
}
