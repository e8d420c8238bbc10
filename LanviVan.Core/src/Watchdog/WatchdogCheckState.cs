namespace LanviVan.Core.Watchdog;

/// <summary>How one Watchdog check went in a run (<see cref="WatchdogCheck.State" />).</summary>
public enum WatchdogCheckState
{
    /// <summary>Read and compared with what was there last time.</summary>
    Checked,

    /// <summary>Read for the first time; what it found is now what later runs compare with.</summary>
    StartedWatching,

    /// <summary>Switched off in Settings, so not read.</summary>
    Disabled,

    /// <summary>Left alone on purpose, such as the browser on a PC an organisation manages.</summary>
    Skipped,

    /// <summary>The read failed or took too long; the next run tries again.</summary>
    CouldNotCheck,
}
