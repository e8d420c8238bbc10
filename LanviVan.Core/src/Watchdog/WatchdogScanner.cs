using System.Diagnostics;
using System.Runtime.Versioning;
using LanviVan.Core.Logging;

namespace LanviVan.Core.Watchdog;

/// <summary>
/// One Watchdog run: reads this PC through a session, compares what it read with the baseline
/// (<see cref="WatchdogRules" />), keeps only what is still news (<see cref="WatchdogDedupe" />),
/// saves the baseline and words the result (<see cref="WatchdogWording" />).
/// </summary>
/// <remarks>
/// A read that fails or runs past <see cref="WatchdogOptions.CheckTimeout" /> costs only its own
/// check: the rest of the run goes on, and that part of the baseline is kept as it was.
/// </remarks>
public static class WatchdogScanner
{
    private const string LogId = "watchdog";

    /// <summary>Runs Watchdog once over this PC's live readers.</summary>
    [SupportedOSPlatform("windows")]
    public static Task<WatchdogResult> RunAsync(WatchdogOptions options, ActionLogger logger, CancellationToken cancellationToken)
        => RunAsync(options, logger, () => new RealWatchdogSession(logger), DateTime.UtcNow, cancellationToken);

    /// <summary>Runs Watchdog once over the session <paramref name="openSession" /> makes, at <paramref name="nowUtc" />.</summary>
    internal static async Task<WatchdogResult> RunAsync(
        WatchdogOptions options,
        ActionLogger logger,
        Func<IWatchdogSession> openSession,
        DateTime nowUtc,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(openSession);

        var clock = Stopwatch.StartNew();
        var path = options.BaselinePath ?? WatchdogBaselineStore.DefaultPath;

        using var held = WatchdogBaselineStore.TryLock(path, out var busy);
        if (held is null && busy)
        {
            // Another run is reading and will save; two at once would each overwrite the other's baseline.
            logger.Info(WatchdogWording.AlreadyRunning, LogId);
            return new WatchdogResult
            {
                Alerts = [],
                Checks = [],
                Summary = WatchdogWording.AlreadyRunning,
                AlreadyRunning = true,
                Elapsed = clock.Elapsed,
            };
        }

        if (held is null)
        {
            // The lock file could not be made at all; the run still reports, and the save says whether it worked.
            logger.Debug("Watchdog could not lock its records; checking without the lock.", LogId);
        }

        var (baseline, load) = WatchdogBaselineStore.Load(path);
        if (load == BaselineLoad.Newer)
        {
            // Comparing with nothing and saving would throw away records this version cannot read.
            logger.Warning(WatchdogWording.NewerBaseline, LogId, path);
            var untouched = WatchdogAlertKinds.All
                .Select(kind => options.IsEnabled(kind)
                    ? new WatchdogCheck(kind, WatchdogCheckState.Skipped, WatchdogWording.NewerBaseline)
                    : new WatchdogCheck(kind, WatchdogCheckState.Disabled, WatchdogWording.CheckMessage(kind, WatchdogCheckState.Disabled, 0)))
                .ToList();
            return new WatchdogResult
            {
                Alerts = [],
                Checks = untouched,
                Summary = WatchdogWording.NewerBaseline,
                Elapsed = clock.Elapsed,
            };
        }

        var firstRun = load is BaselineLoad.Missing or BaselineLoad.Unreadable;
        if (load == BaselineLoad.Unreadable)
        {
            logger.Warning(WatchdogWording.RestartedWatching, LogId, path);
        }

        Dictionary<string, ReadOutcome> reads;
        using (var session = openSession())
        {
            reads = await ReadAllAsync(session, options, nowUtc, logger, cancellationToken).ConfigureAwait(false);
        }

        var snapshot = new WatchdogSnapshot
        {
            Startup = Part<StartupRead>(reads, "startup")!,
            Browser = Part<BrowserRead>(reads, "browser")!,
            RemoteAccess = Part<IReadOnlyList<Platform.RemoteAccessTool>>(reads, "remote-access")!,
            Drives = Part<IReadOnlyList<DriveFact>>(reads, "drive-health")!,
            Space = Part<SpaceFact>(reads, "low-space")!,
            Crashes = Part<CrashRead>(reads, "crash-after-update")!,
        };

        var evaluation = WatchdogRules.Evaluate(baseline!, snapshot, nowUtc);
        var checkedKinds = evaluation.Started.Concat(evaluation.Compared).ToList();
        var alerts = WatchdogDedupe.Apply(evaluation.Baseline.Alerts, evaluation.Alerts, checkedKinds, nowUtc, options);

        var checks = WatchdogAlertKinds.All
            .Select(kind => CheckFor(kind, options, reads, evaluation, alerts))
            .ToList();

        var saved = false;
        try
        {
            WatchdogBaselineStore.Save(path, evaluation.Baseline);
            saved = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Unsaved, the next run compares with the old baseline and reports the same changes again.
            logger.Warning("Watchdog could not save its records.", LogId, ex.Message);
        }

        var summary = WatchdogWording.Summary(firstRun, alerts, checks);
        if (load == BaselineLoad.Unreadable && summary.StartsWith(WatchdogWording.FirstRun, StringComparison.Ordinal))
        {
            // A damaged file is not a fresh install: say it started again, keeping any "could not check" part.
            summary = WatchdogWording.RestartedWatching + summary[WatchdogWording.FirstRun.Length..];
        }

        logger.Info(summary, LogId);
        return new WatchdogResult
        {
            Alerts = alerts,
            Checks = checks,
            Summary = summary,
            IsFirstRun = firstRun,
            BaselineSaved = saved,
            Elapsed = clock.Elapsed,
        };
    }

    /// <summary>
    /// Marks the alerts with these dedupe keys as seen, so they stop repeating until they change.
    /// Returns how many are quiet now, counting a key the records no longer hold (nothing repeats it);
    /// 0 while another run holds the records, or when there are none.
    /// </summary>
    public static int Acknowledge(WatchdogOptions options, ActionLogger logger, IEnumerable<string> keys)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(keys);

        var path = options.BaselinePath ?? WatchdogBaselineStore.DefaultPath;
        using var held = WatchdogBaselineStore.TryLock(path, out var busy);
        if (held is null)
        {
            // Busy or not lockable: saving now could be overwritten by the run that holds the records.
            return 0;
        }

        var (baseline, load) = WatchdogBaselineStore.Load(path);
        if (load != BaselineLoad.Loaded || baseline is null)
        {
            return 0;
        }

        var wanted = keys.ToList();
        var count = WatchdogDedupe.Acknowledge(baseline.Alerts, wanted);
        if (count == 0)
        {
            // An alert raised once, or one since put right, is gone from the records: already quiet.
            return wanted.Count;
        }

        try
        {
            WatchdogBaselineStore.Save(path, baseline);
            logger?.Info($"Watchdog will not remind about {Platform.Words.Count(count, "alert", "alerts")} again unless it changes.", LogId);
            return count;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger?.Warning("Watchdog could not save that an alert was seen.", LogId, ex.Message);
            return 0;
        }
    }

    /// <summary>What one read came to: its value, or that it could not be made.</summary>
    private sealed record ReadOutcome(object? Value, bool Failed, TimeSpan Elapsed);

    /// <summary>Every enabled read at once, each under its own time limit.</summary>
    private static async Task<Dictionary<string, ReadOutcome>> ReadAllAsync(
        IWatchdogSession session, WatchdogOptions options, DateTime nowUtc, ActionLogger logger, CancellationToken cancellationToken)
    {
        var readers = new Dictionary<string, Func<CancellationToken, object>>(StringComparer.Ordinal)
        {
            ["startup"] = ct => session.ReadStartup(ct),
            ["browser"] = ct => session.ReadBrowser(ct),
            ["remote-access"] = ct => session.ReadRemoteAccess(ct),
            ["drive-health"] = ct => session.ReadDrives(ct),
            ["low-space"] = ct => session.ReadSpace(ct),
            ["crash-after-update"] = ct => session.ReadCrashes(nowUtc, ct),
        };

        var running = WatchdogAlertKinds.All
            .Where(options.IsEnabled)
            .Select(async kind => (Kind: kind, Outcome: await ReadOneAsync(kind, readers[kind], options.CheckTimeout, logger, cancellationToken).ConfigureAwait(false)))
            .ToList();
        var done = await Task.WhenAll(running).ConfigureAwait(false);
        return done.ToDictionary(d => d.Kind, d => d.Outcome, StringComparer.Ordinal);
    }

    private static async Task<ReadOutcome> ReadOneAsync(
        string kind, Func<CancellationToken, object> read, TimeSpan timeout, ActionLogger logger, CancellationToken cancellationToken)
    {
        var clock = Stopwatch.StartNew();
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(timeout);
        try
        {
            // The reads block, so each runs on the pool; WaitAsync stops waiting at the limit even
            // when a read does not notice its token.
            var value = await Task.Run(() => read(limit.Token), limit.Token).WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
            return new ReadOutcome(value, false, clock.Elapsed);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            var why = ex is TimeoutException or OperationCanceledException ? "took too long" : ex.GetType().Name;
            logger.Warning($"Watchdog could not check {WatchdogWording.CheckName(kind)} ({why}).", LogId, ex.Message);
            return new ReadOutcome(null, true, clock.Elapsed);
        }
    }

    /// <summary>The value a read produced, or null when it was not made or failed.</summary>
    private static T? Part<T>(Dictionary<string, ReadOutcome> reads, string kind) where T : class
        => reads.TryGetValue(kind, out var outcome) && !outcome.Failed ? outcome.Value as T : null;

    private static WatchdogCheck CheckFor(
        string kind, WatchdogOptions options, Dictionary<string, ReadOutcome> reads,
        WatchdogEvaluation evaluation, IReadOnlyList<WatchdogAlert> alerts)
    {
        if (!options.IsEnabled(kind))
        {
            return new WatchdogCheck(kind, WatchdogCheckState.Disabled, WatchdogWording.CheckMessage(kind, WatchdogCheckState.Disabled, 0));
        }

        var elapsed = reads.TryGetValue(kind, out var outcome) ? outcome.Elapsed : TimeSpan.Zero;
        var state = outcome is null || outcome.Failed ? WatchdogCheckState.CouldNotCheck
            : evaluation.Protected.Contains(kind) ? WatchdogCheckState.Skipped
            : evaluation.Started.Contains(kind) ? WatchdogCheckState.StartedWatching
            : WatchdogCheckState.Checked;
        var count = state == WatchdogCheckState.Checked
            ? alerts.Count(a => string.Equals(a.Kind, kind, StringComparison.OrdinalIgnoreCase))
            : 0;
        return new WatchdogCheck(kind, state, WatchdogWording.CheckMessage(kind, state, count), count, elapsed);
    }
}
