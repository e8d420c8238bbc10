using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanviVan.Core.Background;
using LanviVan.Core.Licensing;
using LanviVan.Core.Logging;

namespace LanviVan.Core.Watchdog;

/// <summary>
/// Adapts the watchdog to the <see cref="IBackgroundCheck" /> contract, which is all the
/// background host knows how to schedule. Kept thin on purpose: every decision the watchdog
/// makes already lives in <see cref="WatchdogScanner" />, so this is only the shape conversion
/// and the mapping of the host's settings onto the watchdog's own.
/// </summary>
public sealed class WatchdogBackgroundCheck : IBackgroundCheck
{
    public const string CheckId = "watchdog";

    /// <summary>The check keeps its baseline in its own state folder, fixed so the GUI can find it for acknowledging.</summary>
    public const string BaselineFileName = "watchdog.json";

    /// <summary>Where this check keeps everything it writes between runs.</summary>
    public static string DefaultStateFolder => LogPaths.ForThisPc(Path.Combine("Background", CheckId));

    /// <summary>Where the GUI finds the baseline this check writes, without duplicating the folder name.</summary>
    public static string DefaultBaselinePath => BaselinePathIn(DefaultStateFolder);

    public static string BaselinePathIn(string stateFolder)
        => Path.Combine(stateFolder, BaselineFileName);

    /// <summary>
    /// The scan is a delegate so tests can supply their own; the public constructor always uses the
    /// real scanner.
    /// </summary>
    private readonly Func<WatchdogOptions, ActionLogger, CancellationToken, Task<WatchdogResult>> _run;

    public WatchdogBackgroundCheck()
        : this(WatchdogScanner.RunAsync)
    {
    }

    internal WatchdogBackgroundCheck(Func<WatchdogOptions, ActionLogger, CancellationToken, Task<WatchdogResult>> run)
        => _run = run;

    public string Id => CheckId;

    public string Name => "Watchdog";

    public Feature Feature => Feature.Watchdog;

    /// <summary>
    /// The watchdog's options as the background host asks for them: the roster of alert kinds
    /// comes from the entitlement, so a kind the plan does not cover is switched off here rather
    /// than only hidden at the end. Pure, so the mapping is directly testable.
    /// </summary>
    public static WatchdogOptions OptionsFor(BackgroundCheckContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        return new WatchdogOptions
        {
            // The host gives the kinds available to this plan; kinds not on it are disabled here.
            DisabledAlerts = WatchdogAlertKinds.All.Where(k => !context.EnabledAlertKinds.Contains(k)).ToList(),
            BaselinePath = BaselinePathIn(context.StateFolder)
        };
    }

    /// <summary>
    /// One watchdog alert as the shared, cross-check shape the background host and its
    /// notifications carry. Pure, so the mapping of severity and dedupe is directly testable.
    /// </summary>
    public static BackgroundAlert ToBackgroundAlert(WatchdogAlert alert)
    {
        ArgumentNullException.ThrowIfNull(alert);

        return new BackgroundAlert(
            alert.Kind,
            alert.Title,
            alert.Detail,
            string.IsNullOrWhiteSpace(alert.ModuleId) ? null : alert.ModuleId,

            // A warning claims its baseline row as its own, so a host's notification ledger
            // follows the watchdog's own repeat policy. Anything else claims nothing.
            OwnedDedupeKey: alert.Severity == WatchdogSeverity.Warning ? alert.DedupeKey : null);
    }

    public async Task<IReadOnlyList<BackgroundAlert>> RunAsync(
        BackgroundCheckContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);

        // The host's logger is passed on, so an unattended run writes into the host's log
        // rather than a second log file beside it.
        var result = await _run(OptionsFor(context), context.Logger, cancellationToken)
            .ConfigureAwait(false);

        // Yielding to another watchdog is not being healthy; the host's next pass retries.
        if (result.AlreadyRunning)
        {
            return [];
        }

        return result.Alerts.Select(ToBackgroundAlert).ToList();
    }

    /// <summary>
    /// Acknowledges alerts in the baseline this check writes by default, returning how many
    /// were found.
    /// </summary>
    public static int Acknowledge(ActionLogger logger, IEnumerable<string> keys)
        => WatchdogScanner.Acknowledge(new WatchdogOptions { BaselinePath = DefaultBaselinePath }, logger, keys);
}
