using System.Runtime.Versioning;
using LanviVan.Core.History;
using LanviVan.Core.Licensing;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;
using LanviVan.Core.Safety;
using LanviVan.Core.Updating;

namespace LanviVan.Core.Background;

/// <summary>
/// Everything a scheduled run needs that depends on Windows: elevation, its own log, a time limit, and
/// turning the task off when asked.
/// </summary>
/// <remarks>
/// Kept apart from <see cref="BackgroundRunner" />: the decisions live there, while this wires up the
/// Windows-specific parts around them.
/// </remarks>
[SupportedOSPlatform("windows")]
public static class BackgroundHost
{
    /// <summary>How long a whole background run is allowed to take before it stops asking.</summary>
    /// <remarks>
    /// The backstop for a check that stops honouring cancellation.
    /// </remarks>
    public static readonly TimeSpan SoftTimeLimit = TimeSpan.FromMinutes(100);

    /// <summary>The log file a background run started at <paramref name="now" /> writes to.</summary>
    public static string LogFileFor(DateTimeOffset now)
    {
        // One log per calendar day, so runs on the same day append to the same file.
        return Path.Combine(LogPaths.Logs, $"background-{now:yyyyMMdd}.log");
    }

    /// <summary>
    /// Builds what a check is handed: the logger, a session built on first use, its own state folder, and
    /// the alert kinds that are switched on.
    /// </summary>
    private static BackgroundCheckContext CheckContext(
        IBackgroundCheck check, ActionLogger logger, Func<ToolkitSession> session)
    {
        // The check id is sanitized before it becomes a folder name, and the folder is created
        // before the check runs.
        var stateFolder = LogPaths.ForThisPc(Path.Combine("Background", LogPaths.Sanitize(check.Id)));
        Directory.CreateDirectory(stateFolder);

        // What somebody chose to be told about: a kind switched off here is neither reported nor repaired.
        var settings = new PlusSettingsStore(logger, null, true).Load();

        return new BackgroundCheckContext
        {
            Logger = logger,
            Session = session(),
            StateFolder = stateFolder,
            EnabledAlertKinds = BackgroundAlertKinds.All.Select(k => k.Id).Append(PlusSettings.StartupSlowerAlert)
                .Where(settings.IsAlertOn).ToHashSet(StringComparer.OrdinalIgnoreCase),
            Now = DateTimeOffset.Now
        };
    }

    /// <summary>The mutex-backed <see cref="IBackgroundLocks" />: a machine-wide try-acquire that never blocks.</summary>
    private sealed class NamedLocks : IBackgroundLocks
    {
        public IDisposable? TryAcquire(string name) => NamedLock.TryAcquire(name);
    }

    /// <summary>
    /// Runs one background job with everything around it: its own log, a time limit, and a stop written in
    /// plain words if something unexpected goes wrong.
    /// </summary>
    /// <returns>
    /// The process exit code: the runner's own, 0 when the run was stopped, 1 when it failed unexpectedly,
    /// and 2 when this process is not elevated.
    /// </returns>
    public static async Task<int> RunAsync(BackgroundJob job, string version, CancellationToken cancellationToken)
    {
        // Read once and passed on to the runner, so the exit code and the runner both use the same
        // answer.
        var elevated = ElevationService.IsElevated();

        // Refused before anything is written: without elevation there is nothing this run can do.
        if (!elevated)
        {
            // Returns before the logger is created, so a run that is not elevated leaves no log
            // file.
            return 2;
        }

        using var logger = new ActionLogger(LogFileFor(DateTimeOffset.Now));
        logger.WriteSessionHeader(version, elevated, Environment.OSVersion.VersionString);

        using var timeLimit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Linked to the caller's token, so either a cancellation from outside or the time limit
        // stops the run; both end in the OperationCanceledException handler with exit code 0.
        timeLimit.CancelAfter(SoftTimeLimit);

        ToolkitSession? session = null;
        var license = LicenseService.CreateDefault(logger);

        // Built ahead of the runner so the finished run can remove its task through it.
        var taskManager = new BackgroundTaskManager(
            new TaskSchedulerStore(), new WindowsBackgroundTaskEnvironment(logger), logger);

        try
        {
            var runner = new BackgroundRunner(new BackgroundRunnerParts
            {
                Logger = logger,
                Access = () => license.Evaluate(),
                Settings = new PlusSettingsStore(logger, null, true),
                State = new BackgroundStateStore(logger),
                Checks = BackgroundCheckRegistry.CreateDefault(),
                Locks = new NamedLocks(),
                Notifier = new WindowsToastNotifier(logger),

                // Built on first use rather than up front, so a run that needs no session never builds one.
                Autopilot = () =>
                {
                    // All three factories share one session through ??=, so at most one is built
                    // per process.
                    session ??= new ToolkitSession(logger);
                    return new AutopilotExecutor(session);
                },

                // Shares the same session, built on first use.
                AppUpdates = () => new AppAutoUpdater(
                    new WingetAppUpdateMachine(session ??= new ToolkitSession(logger)),
                    logger,
                    new RunHistory(logger).Append),

                // The session is only built when a check actually asks for it.
                CheckContext = check => CheckContext(check, logger, () => session ??= new ToolkitSession(logger)),

                // Removes the background task, with the reason the runner gives.
                RemoveTask = why => taskManager.Remove(why),
                IsElevated = elevated,
                IsPortable = LogPaths.IsPortable,
                OnAcPower = PowerSource.IsOnAcPower,
                RestartPending = ServicingState.RestartPending,

                // One live look at whether this version has been withdrawn, limited to twenty seconds.
                ThisVersionWithdrawn = async ct =>
                {
                    // The 20-second limit only applies to this check; the outer token still
                    // cancels it too.
                    using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    limit.CancelAfter(TimeSpan.FromSeconds(20));
                    try
                    {
                        var result = await new UpdateService(logger).CheckAsync(limit.Token).ConfigureAwait(false);
                        return result.CurrentIsBlocked;
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        // Our own time limit ran out, not the caller's: treated as not withdrawn.
                        return false;
                    }
                }
            });
            return await runner.RunAsync(job, timeLimit.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            logger.Info("The background run was stopped.", "background");
            return 0;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            logger.Error("The background run failed.", "background", ex);
            return 1;
        }
        finally
        {
            // Temp files are cleaned up on every path after elevation, whether the run succeeded,
            // was stopped or failed.
            TempFiles.Default.CleanUp();
        }
    }
}
