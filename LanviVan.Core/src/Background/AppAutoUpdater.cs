/*
 * Runs one pass of automatic app updates through an injected machine that scans and installs,
 * logging each step under one tag and returning an AppAutoUpdateResult at every exit. The guards
 * run in a fixed order: licence, the setting, the approved list, autopilot completion, then AC
 * power. The scan starts only after all of them pass, and installation starts only after a
 * successful scan. The install call is given Before as a per-app gate, so the power and open-app
 * checks are repeated for each app. After installation, one History entry is written, stamped with
 * the injected clock, whether the restore point was made or refused.
 */
using LanviVan.Core.History;
using LanviVan.Core.Logging;

namespace LanviVan.Core.Background;

/// <summary>Updates the apps the user ticked and agreed to, through winget. Needs a Plus or Technician licence,
/// and skips apps while the PC is on battery or while the app is open.</summary>
public sealed class AppAutoUpdater : IAppAutoUpdater
{
    /// <summary>Tags every line this writes.</summary>
    public const string LogId = "app-auto-updates";

    private readonly IAppUpdateMachine _machine;
    private readonly ActionLogger _log;
    /// <summary>
    /// Optional History sink. When it is null, the ?.Invoke calls skip writing History entirely.
    /// </summary>
    private readonly Action<HistoryEntry>? _history;
    /// <summary>
    /// Supplies the finish time for History entries. It defaults to DateTimeOffset.Now and can be
    /// replaced to fix the time.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;

    public AppAutoUpdater(
        IAppUpdateMachine machine,
        ActionLogger logger,
        Action<HistoryEntry>? history = null,
        Func<DateTimeOffset>? clock = null)
    {
        _machine = machine ?? throw new ArgumentNullException(nameof(machine));
        _log = logger ?? throw new ArgumentNullException(nameof(logger));
        _history = history;
        _clock = clock ?? (() => DateTimeOffset.Now);
    }

    public async Task<AppAutoUpdateResult> RunAsync(
        AppAutoUpdateInputs inputs,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(inputs);

        // Someone whose licence has lapsed is told in their own log why their ticked apps are not being updated.
        if (!AppAutoUpdateRules.Licensed(inputs.Access))
        {
            // The licence is checked before the setting, so an unlicensed user who has the setting
            // on still gets a reason in the log. With the setting off, nothing is logged.
            if (inputs.Settings.AppUpdatesOn)
            {
                _log.Info(
                    "Keep my apps up to date needs a Plus or Technician license, so no apps were updated.",
                    LogId);
            }
            return AppAutoUpdateResult.Quiet;
        }
        if (!inputs.Settings.AppUpdatesOn) { return AppAutoUpdateResult.Quiet; }

        IReadOnlyList<string> approved = AppAutoUpdateRules.Approved(inputs.Settings);

        if (approved.Count == 0)
        {
            _log.Info(
                "Keep my apps up to date is on, but no ticked app has been agreed to, so nothing was updated.",
                LogId);
            return AppAutoUpdateResult.Quiet;
        }

        if (!inputs.AutopilotCompleted)
        {
            _log.Warning(
                "App updates were skipped because Windows could not make a restore point. They run next week.",
                LogId);
            // Early skips pass false as the first argument. It becomes true only once a scan has
            // succeeded, including when the restore point is later refused.
            return new AppAutoUpdateResult(
                false,
                "App updates were skipped because Windows could not make a restore point. They run next week.",
                null,
                [],
                null);
        }

        // Checked before scanning or installing anything.
        if (inputs.OnAcPower?.Invoke() == false)
        {
            // Only an explicit false stops the run here. A null OnAcPower delegate counts as being
            // allowed to proceed.
            _log.Info("App updates waited because the PC was on battery. They run next week.", LogId);
            return new AppAutoUpdateResult(
                false,
                "App updates waited because the PC was on battery. They run next week.",
                null,
                [],
                null);
        }

        _log.Info(
            $"Checking which of the {approved.Count} agreed apps have an update. Nothing is being changed yet.",
            LogId);

        // Choose narrows the scan to the approved apps, while the full scan.Upgradable list is
        // still passed back in each later result.
        AppUpdateScan scan = await _machine.ScanAsync(cancellationToken).ConfigureAwait(false);

        // The scan could not produce a reliable list, so there is nothing to install from.
        if (!scan.Succeeded)
        {
            string words = AppAutoUpdateWording.CouldNotCheck(scan.Problem);
            _log.Warning(words, LogId);
            return new AppAutoUpdateResult(false, words, null, [], null);
        }

        IReadOnlyList<AppUpdateCandidate> due = AppAutoUpdateRules.Choose(approved, scan.Upgradable);

        if (due.Count == 0)
        {
            _log.Info("The apps you ticked are up to date.", LogId);
            // The full upgradable list is returned even when none of the ticked apps is due.
            return new AppAutoUpdateResult(true, "The apps you ticked are up to date.", null, [], scan.Upgradable);
        }

        _log.Info(
            $"Updating {due.Count} app(s): {string.Join(", ", due.Select(a => a.Id))}.",
            LogId);

        // Before acts as the per-app gate. It returns null to let an app go ahead, or a skip kind
        // to hold it back.
        AppUpdateInstallResult result = await _machine
            .InstallAsync(
                due,
                app => Before(app, inputs),
                cancellationToken)
            .ConfigureAwait(false);

        // A single timestamp is taken after installation ends, and it stamps the History entry on
        // whichever branch follows.
        DateTimeOffset finished = _clock();

        if (!result.RestorePointMade)
        {
            const string refused =
                "No apps were updated because Windows could not make a restore point first. They run next week.";

            _log.Warning(refused, LogId, result.Problem);
            _history?.Invoke(AppAutoUpdateWording.History([], refused, finished, restorePointMade: false));

            // The refusal text fills the slot that the success path fills with Notification, and
            // the app list is empty.
            return new AppAutoUpdateResult(true, refused, refused, [], scan.Upgradable);
        }

        // One log line per app, with winget's exit code where winget ran.
        foreach (AppUpdateAppOutcome outcome in result.Apps)
        {
            // The code is formatted as eight hex digits, so 1 becomes "exit code 0x00000001" and
            // -1 becomes 0xFFFFFFFF.
            string detail = outcome.ExitCode is { } code
                ? $"exit code 0x{code:X8}"
                : "winget not run";

            _log.Info($"{outcome.App.Id}: {outcome.Kind}. {outcome.Words} ({detail})", LogId);
        }

        string summary = AppAutoUpdateWording.Summary(result.Apps);

        _history?.Invoke(AppAutoUpdateWording.History(result.Apps, summary, finished, restorePointMade: true));

        return new AppAutoUpdateResult(
            true,
            summary,
            AppAutoUpdateWording.Notification(result.Apps),
            result.Apps,
            scan.Upgradable);
    }

    /// <summary>Checked once per app before it is updated. Null means the app may go ahead.</summary>
    private AppUpdateOutcomeKind? Before(AppUpdateCandidate app, AppAutoUpdateInputs inputs)
    {
        // Power is read again for each app, so unplugging part-way through the run marks the
        // remaining apps SkippedBattery.
        if (inputs.OnAcPower?.Invoke() == false) { return AppUpdateOutcomeKind.SkippedBattery; }

        bool? open = _machine.IsRunning(app);

        if (open == true) { return AppUpdateOutcomeKind.SkippedOpen; }

        // When the running state is unknown, it is only logged at debug level, and the app is
        // still allowed to go ahead.
        if (open is null)
        {
            _log.Debug(
                $"Could not tell reliably whether {app.Name} is open. If it is, winget says so and it is skipped.",
                LogId);
        }

        return null;
    }
}
