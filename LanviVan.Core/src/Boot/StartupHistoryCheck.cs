using LanviVan.Core.Background;
using LanviVan.Core.Licensing;

namespace LanviVan.Core.Boot;

// The background check that turns startups into a history.
//
// Boot times are measured, never estimated: the check reads the boot records Windows wrote, merges them into the
// history this PC keeps, logs how many startups were added and what the record now holds, and raises an alert when
// startups are getting slower.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class StartupHistoryCheck : IBackgroundCheck
{
    public const string CheckId = "startup-history";

    private readonly Func<DateTimeOffset?, CancellationToken, BootTimes> _read;
    private readonly bool _requireTrusted;

    // Production reads the real log and requires a trusted store. Tests take the seam and say what Windows reported.
    public StartupHistoryCheck()
        : this((since, token) => BootEventReader.Read(since, null, CheckId, token), requireTrusted: true)
    {
    }

    internal StartupHistoryCheck(Func<DateTimeOffset?, CancellationToken, BootTimes> read, bool requireTrusted = false)
    {
        _read = read;
        _requireTrusted = requireTrusted;
    }

    public string Id => CheckId;

    // The name the background task's status carries.
    public string Name => "Startup Time History";

    public Feature Feature => Feature.StartupHistory;

    // "Startup is getting slower", with the detail explaining why.
    public static BackgroundAlert ToAlert(SlowdownVerdict verdict) =>
        new("startup-slower", "Startup is getting slower",
            StartupHistoryWording.AlertDetail(verdict), "boot-check");

    public Task<IReadOnlyList<BackgroundAlert>> RunAsync(BackgroundCheckContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);

        var store = new StartupHistoryStore(StartupHistoryStore.PathIn(context.StateFolder), context.Logger, _requireTrusted);
        var history = store.Load();
        // A history newer than the current version is neither read further nor saved, so a newer version's
        // record is left as it is.
        if (history.Version > StartupHistory.CurrentVersion)
        {
            context.Logger.Info("The startup history was made by a newer version of Brightfix, so this version left it alone.", CheckId);
            return Task.FromResult<IReadOnlyList<BackgroundAlert>>(Array.Empty<BackgroundAlert>());
        }

        // Only reads events since the history's ReadFrom point; a null value reads from whatever
        // the reader treats as the start.
        var read = _read(history.ReadFrom, cancellationToken);
        // A read problem is logged but does not stop the run; any boots read are still merged.
        if (read.Problem is { } problem)
        {
            context.Logger.Info(problem, CheckId);
        }

        var (merged, added) = history.Merge(read.Boots, context.Now);
        var verdict = StartupSlowdownRule.Assess(merged.Boots);
        context.Logger.Info(
            $"{Words(added)} recorded, {merged.Boots.Count} in all. {verdict.Reason}",
            CheckId);

        var alerts = new List<BackgroundAlert>();

        // The slowdown memory is only updated while the alert kind is enabled. When it is
        // disabled, the stored memory is kept unchanged.
        if (context.EnabledAlertKinds.Contains("startup-slower"))
        {
            var (report, memory) = StartupSlowdownRule.Decide(verdict, merged.Slowdown, context.Now);
            merged = merged with { Slowdown = memory };
            if (report)
            {
                alerts.Add(ToAlert(verdict));
            }
        }

        // The save comes after the memory update, so an alert that was raised is remembered. A
        // failed save loses this run's additions until the next read.
        if (!store.Save(merged))
        {
            context.Logger.Warning("The startup history could not be saved; the next run tries again.", CheckId);
        }

        return Task.FromResult<IReadOnlyList<BackgroundAlert>>(alerts);
    }

    private static string Words(int added) =>
        added == 1 ? "1 new startup" : $"{added} new startups";
}
