namespace LanviVan.Core.Background;

/// <summary>
/// What one <c>--background</c> run was asked to do. Read from the task's argument by
/// <see cref="LaunchArguments.ParseJob" /> ("all", "autopilot", "watchdog").
/// </summary>
public enum BackgroundJob
{
    /// <summary>
    /// Everything that is switched on: Watchdog, then Autopilot when it is due, then Startup Time
    /// History. This is what the scheduled task runs.
    /// </summary>
    All,

    /// <summary>Autopilot alone, whether or not its weekly slot has come round.</summary>
    Autopilot,

    /// <summary>Watchdog alone.</summary>
    Watchdog,
}
