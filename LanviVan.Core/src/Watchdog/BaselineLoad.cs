namespace LanviVan.Core.Watchdog;

/// <summary>How <see cref="WatchdogBaselineStore.Load" /> found the Watchdog's records.</summary>
public enum BaselineLoad
{
    /// <summary>Read whole.</summary>
    Loaded,

    /// <summary>There is no file yet: a first run.</summary>
    Missing,

    /// <summary>The file is damaged or not a baseline; Watchdog starts again.</summary>
    Unreadable,

    /// <summary>A newer version wrote it; it is left alone.</summary>
    Newer,
}
