namespace LanviVan.Core.Watchdog;

/// <summary>
/// How much a Watchdog alert matters. Ordered, so a later member is worse (the dedupe lets a
/// strictly worse alert through early), and stored by name in <c>watchdog.json</c>.
/// </summary>
public enum WatchdogSeverity
{
    /// <summary>Worth knowing about; said once.</summary>
    Info,

    /// <summary>Worth a look; repeats until someone deals with it.</summary>
    Warning,
}
