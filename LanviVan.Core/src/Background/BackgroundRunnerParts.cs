using LanviVan.Core.Licensing;
using LanviVan.Core.Logging;

namespace LanviVan.Core.Background;

/// <summary>
/// Everything <see cref="BackgroundRunner" /> works with, handed in by <see cref="BackgroundHost" />.
/// The parts that touch Windows sit behind delegates and interfaces, so the runner's decisions are
/// checkable on their own.
/// </summary>
public sealed class BackgroundRunnerParts
{
    /// <summary>The background run's own log.</summary>
    public required ActionLogger Logger { get; init; }

    /// <summary>Reads what this PC is licensed for.</summary>
    public required Func<TechnicianAccess> Access { get; init; }

    /// <summary>What the person switched on.</summary>
    public required PlusSettingsStore Settings { get; init; }

    /// <summary>What earlier runs found and did, for the Plus page.</summary>
    public required BackgroundStateStore State { get; init; }

    /// <summary>The checks this installation carries.</summary>
    public required BackgroundCheckRegistry Checks { get; init; }

    /// <summary>The machine-wide lock the program holds while it changes things.</summary>
    public required IBackgroundLocks Locks { get; init; }

    /// <summary>Shows the run's notifications.</summary>
    public required IBackgroundNotifier Notifier { get; init; }

    /// <summary>Makes the Autopilot run, only when one is due.</summary>
    public required Func<IAutopilotExecutor> Autopilot { get; init; }

    /// <summary>Makes the app updater, only after Autopilot ran.</summary>
    public required Func<IAppAutoUpdater> AppUpdates { get; init; }

    /// <summary>What a check is handed when it runs.</summary>
    public required Func<IBackgroundCheck, BackgroundCheckContext> CheckContext { get; init; }

    /// <summary>Takes the scheduled task away, with the reason given.</summary>
    public required Func<string, TaskSyncResult> RemoveTask { get; init; }

    /// <summary>Whether this process is elevated.</summary>
    public bool IsElevated { get; init; }

    /// <summary>Whether this is a portable copy.</summary>
    public bool IsPortable { get; init; }

    /// <summary>Whether the PC is plugged in; null when that cannot be read.</summary>
    public required Func<bool?> OnAcPower { get; init; }

    /// <summary>Whether Windows is waiting for a restart to finish installing updates.</summary>
    public required Func<bool> RestartPending { get; init; }

    /// <summary>Whether this version of the program has been withdrawn, asked live.</summary>
    public required Func<CancellationToken, Task<bool>> ThisVersionWithdrawn { get; init; }
}
