using LanviVan.Core.Licensing;
using LanviVan.Core.Platform;
using LanviVan.Core.Watchdog;

namespace LanviVan.Core.Background;

/// <summary>
/// One <c>--background</c> run: decides what is due (<see cref="BackgroundRunPlanner" />), runs
/// Watchdog, then Autopilot and app updates under the shared lock, then Startup Time History,
/// writes down what happened for the Plus page, and tells the person in at most one notification a day.
/// </summary>
public sealed class BackgroundRunner
{
    /// <summary>The lock the program holds while it changes things; Autopilot and app updates only run while holding it.</summary>
    private const string ChangingLock = "Global\\Alberio.Changing";

    /// <summary>How many alerts one run may put in its notification before they are summed up.</summary>
    private const int MaxAlertToasts = 1;

    /// <summary>How many notifications wait for a later run at most; the oldest go first.</summary>
    private const int MaxHeldNotices = 10;

    /// <summary>At most one Windows notification a day for all of the program.</summary>
    private static readonly TimeSpan NotificationCooldown = TimeSpan.FromDays(1);

    /// <summary>Said when this version was withdrawn, so nothing unattended changes the PC with it.</summary>
    private static readonly string WithdrawnReason = $"This version of {AppInfo.Name} has been withdrawn, so Autopilot changed nothing. "
        + $"Open {AppInfo.Name} to update it.";

    /// <summary>Said when the program was busy changing something when Autopilot's turn came.</summary>
    private static readonly string BusyReason = $"{AppInfo.Name} was busy changing something on this PC, so Autopilot waited. "
        + $"It runs the next time {AppInfo.Name} checks.";

    private const string LogId = "background";

    private readonly BackgroundRunnerParts _parts;

    public BackgroundRunner(BackgroundRunnerParts parts) => _parts = parts ?? throw new ArgumentNullException(nameof(parts));

    /// <summary>Runs <paramref name="job" /> and returns the process exit code the planner chose.</summary>
    public async Task<int> RunAsync(BackgroundJob job, CancellationToken cancellationToken)
    {
        var log = _parts.Logger;
        var now = DateTimeOffset.Now;
        var access = _parts.Access();
        var settings = _parts.Settings.Load();
        var state = _parts.State.Load();

        var decision = BackgroundRunPlanner.Decide(new BackgroundInputs(
            job,
            _parts.IsElevated,
            _parts.IsPortable,
            access,
            settings,
            now.LocalDateTime,
            // Switched on by a version that did not record when: any slot already passed counts.
            settings.AutopilotOnSince?.LocalDateTime ?? DateTime.MinValue,
            state.LastAutopilot?.When.LocalDateTime,
            _parts.OnAcPower(),
            _parts.Checks.For(Feature.Watchdog).Count,
            _parts.Checks.For(Feature.StartupHistory).Count));

        if (decision.Refused)
        {
            log.Info(decision.Refusal!, LogId);
            if (decision.RemoveTask)
            {
                var removed = _parts.RemoveTask(decision.Refusal!);
                log.Info($"The scheduled task: {removed.Action}.", LogId);
            }

            return decision.ExitCode;
        }

        foreach (var skip in new[] { decision.WatchdogSkip, decision.AutopilotSkip, decision.StartupHistorySkip })
        {
            if (skip is not null)
            {
                log.Info(skip, LogId);
            }
        }

        var alerts = new List<BackgroundAlert>();
        var toasts = new List<ToastMessage>();
        try
        {
            if (decision.RunWatchdog)
            {
                var found = await RunChecksAsync(Feature.Watchdog, keepKnownKinds: true, cancellationToken).ConfigureAwait(false);
                alerts.AddRange(found);
                state = state with
                {
                    LastWatchdog = new WatchdogRunRecord
                    {
                        When = DateTimeOffset.Now,
                        Alerts = found.Count,
                        Summary = WatchdogWording.RunSummary(found.Count),
                    },
                };
            }

            if (decision.RecordAutopilotSkip)
            {
                state = state with { LastSkippedAt = now, LastSkippedReason = decision.AutopilotSkip };
            }

            if (decision.RunAutopilot)
            {
                (state, var autopilotToasts) = await RunAutopilotAsync(state, settings, access, cancellationToken).ConfigureAwait(false);
                toasts.AddRange(autopilotToasts);
            }

            if (decision.RunStartupHistory)
            {
                alerts.AddRange(await RunChecksAsync(Feature.StartupHistory, keepKnownKinds: false, cancellationToken).ConfigureAwait(false));
            }
        }
        finally
        {
            // What did happen is written down even when a later step failed, so the Plus page and
            // the next run's schedule see it.
            var fitted = alerts
                .Select(a => AlertTargets.Fit(a, access.CanUseTechnicianFeatures))
                .ToList();
            state = state with { RecentAlerts = RecentAlertList.Merge(state.RecentAlerts, fitted.Select(Acknowledgeable), DateTimeOffset.Now) };

            state = Notify(state, WatchdogWording.Notifications(fitted, MaxAlertToasts).Concat(toasts).ToList());
            _parts.State.Save(state);
        }

        return decision.ExitCode;
    }

    /// <summary>
    /// Runs every registered check of one feature. A check that fails is logged and the others
    /// still run; only a stop request ends the run.
    /// </summary>
    private async Task<List<BackgroundAlert>> RunChecksAsync(Feature feature, bool keepKnownKinds, CancellationToken cancellationToken)
    {
        var found = new List<BackgroundAlert>();
        foreach (var check in _parts.Checks.For(feature))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var context = _parts.CheckContext(check);
                var raised = await check.RunAsync(context, cancellationToken).ConfigureAwait(false);
                // Watchdog's alerts are cut down to kinds switched on that there are words for;
                // other checks raise their own kind and already asked whether it is on.
                found.AddRange(keepKnownKinds ? WatchdogWording.Keep(raised, context.EnabledAlertKinds) : raised);
                _parts.Logger.Info($"{check.Name}: {WatchdogWording.RunCount(raised.Count)}.", LogId);
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
            {
                _parts.Logger.Error($"{check.Name} could not finish.", LogId, ex);
            }
        }

        return found;
    }

    /// <summary>Autopilot and then app updates, both under the shared lock and never on a withdrawn version.</summary>
    private async Task<(BackgroundState State, List<ToastMessage> Toasts)> RunAutopilotAsync(
        BackgroundState state, PlusSettings settings, TechnicianAccess access, CancellationToken cancellationToken)
    {
        var log = _parts.Logger;
        var toasts = new List<ToastMessage>();

        if (await _parts.ThisVersionWithdrawn(cancellationToken).ConfigureAwait(false))
        {
            log.Warning(WithdrawnReason, LogId);
            return (state with { LastSkippedAt = DateTimeOffset.Now, LastSkippedReason = WithdrawnReason }, toasts);
        }

        using var held = _parts.Locks.TryAcquire(ChangingLock);
        if (held is null)
        {
            // Left due, so the next run tries again.
            log.Info(BusyReason, LogId);
            return (state with { LastSkippedAt = DateTimeOffset.Now, LastSkippedReason = BusyReason }, toasts);
        }

        var result = await _parts.Autopilot().RunAsync(cancellationToken).ConfigureAwait(false);
        var when = DateTimeOffset.Now;
        // A completed run replaces the last run and clears a skip; one that did not complete is
        // recorded as a skip, so Autopilot stays due and the last completed run stays shown.
        state = result.Completed
            ? state with
            {
                LastAutopilot = new AutopilotRunRecord
                {
                    When = when,
                    Completed = true,
                    Changes = result.Changes,
                    BytesCleared = result.BytesCleared,
                    Summary = result.Summary,
                    ReportFile = result.ReportFile,
                },
                LastSkippedAt = null,
                LastSkippedReason = null,
            }
            : state with { LastSkippedAt = when, LastSkippedReason = result.Summary };

        if (result.Notification is { } said)
        {
            // Updates Autopilot's clean-up leaves half-installed are only finished by a restart.
            var body = _parts.RestartPending() ? said + " " + AutopilotWording.RestartSentence : said;
            toasts.Add(new ToastMessage(AutopilotWording.NotificationTitle, body, AutopilotWording.SeeWhatChangedButton,
                LaunchArguments.HistoryLink));
        }

        var apps = await _parts.AppUpdates()
            .RunAsync(new AppAutoUpdateInputs(settings, access, result.Completed, _parts.OnAcPower), cancellationToken)
            .ConfigureAwait(false);
        if (apps.Listed is { } listed)
        {
            state = state with { KnownApps = AppAutoUpdateRules.MergeKnown(state.KnownApps, listed, DateTimeOffset.Now) };
        }

        // A quiet result (off, unlicensed, nothing agreed to) leaves the last run as it was.
        if (apps.Summary is { } summary)
        {
            state = state with
            {
                LastAppUpdates = new AppUpdatesRunRecord
                {
                    When = DateTimeOffset.Now,
                    Updated = apps.Count(AppUpdateOutcomeKind.Updated),
                    Skipped = apps.Count(AppUpdateOutcomeKind.SkippedOpen) + apps.Count(AppUpdateOutcomeKind.SkippedBattery)
                        + apps.Count(AppUpdateOutcomeKind.NotReached),
                    Failed = apps.Count(AppUpdateOutcomeKind.Failed),
                    Summary = summary,
                },
            };
        }

        if (apps.Notification is { } appsSaid)
        {
            toasts.Add(new ToastMessage(AutopilotWording.NotificationTitle, appsSaid, AutopilotWording.SeeWhatChangedButton,
                LaunchArguments.HistoryLink));
        }

        return (state, toasts);
    }

    /// <summary>
    /// An alert the check keeps repeating is listed under its own ledger key, so stopping the
    /// reminders from the Plus page reaches the check that repeats it.
    /// </summary>
    private static BackgroundAlert Acknowledgeable(BackgroundAlert alert)
        => alert.AcknowledgeKey is null && alert.OwnedDedupeKey is not null
            ? alert with { AcknowledgeKey = alert.OwnedDedupeKey }
            : alert;

    /// <summary>Shows this run's notifications, or holds them, and records which.</summary>
    private BackgroundState Notify(BackgroundState state, IReadOnlyList<ToastMessage> fresh)
    {
        var now = DateTimeOffset.Now;
        var plan = PlanNotice(state.HeldNotices, fresh.Select(m => new PendingNotice(m)).ToList(),
            state.LastNotifiedAt, now);
        if (plan.Show is null)
        {
            if (plan.Pending.Count > 0)
            {
                _parts.Logger.Info($"{Words.Count(plan.Pending.Count, "notification waits", "notifications wait")} for a later run, as {AppInfo.Name} shows at most one a day.", LogId);
            }

            return state with { HeldNotices = plan.Pending };
        }

        if (_parts.Notifier.Show(plan.Show))
        {
            return state with { LastNotifiedAt = now, HeldNotices = [] };
        }

        // Windows would not show it (notifications off, nobody signed in): everything waits for a later run.
        _parts.Logger.Info("Windows did not show the notification; it waits for the next run.", LogId);
        return state with { HeldNotices = plan.Pending };
    }

    /// <summary>What to do with the notifications waiting and the ones this run raised.</summary>
    /// <param name="Show">The one notification to show now, or null when none may be shown yet.</param>
    /// <param name="Pending">Every notice it stands for; these keep waiting when nothing is shown or Windows does not show it.</param>
    internal sealed record NoticePlan(ToastMessage? Show, IReadOnlyList<PendingNotice> Pending);

    /// <summary>
    /// At most one notification a day for all of the program: inside the cooldown everything waits;
    /// after it, one notification goes out. A single notice is shown as it is; several are summed
    /// up in one that opens the program.
    /// </summary>
    internal static NoticePlan PlanNotice(
        IReadOnlyList<PendingNotice> held, IReadOnlyList<PendingNotice> fresh, DateTimeOffset? lastNotifiedAt, DateTimeOffset now)
    {
        // The same message raised again while it waits is held once, in its newer place.
        var pending = Cap((held ?? []).Concat(fresh)
            .Reverse()
            .DistinctBy(n => (n.Message.Title, n.Message.Body))
            .Reverse()
            .ToList());
        if (pending.Count == 0)
        {
            return new NoticePlan(null, []);
        }

        // A clock put back makes the gap negative; that is treated as the cooldown having passed
        // rather than holding everything until the clock catches up.
        if (lastNotifiedAt is { } last && now - last < NotificationCooldown && now >= last)
        {
            return new NoticePlan(null, pending);
        }

        var show = pending.Count == 1
            ? pending[0].Message
            : new ToastMessage(AutopilotWording.NotificationTitle,
                Words.Count(pending.Count, "thing", "things") + $" worth a look. Open {AppInfo.Name} to see them.",
                WatchdogWording.ReviewButton, LaunchArguments.HomeLink);
        return new NoticePlan(show, pending);
    }

    private static IReadOnlyList<PendingNotice> Cap(IReadOnlyList<PendingNotice> notices)
        => notices.Count <= MaxHeldNotices ? notices : notices.Skip(notices.Count - MaxHeldNotices).ToList();
}
