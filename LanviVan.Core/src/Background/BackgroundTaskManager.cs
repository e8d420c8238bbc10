using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using LanviVan.Core.Logging;
using LanviVan.Core.Licensing;
using LanviVan.Core.Platform;

namespace LanviVan.Core.Background;

/// <summary>
/// Creates, syncs and removes <c>\Brightfix\Background</c> from the settings.
/// </summary>
public sealed class BackgroundTaskManager
{
    public const string LogId = "plus";

    /// <summary>
    /// Part of the marker compared before asking Task Scheduler to rewrite anything. Bump when the
    /// built XML changes shape.
    /// </summary>
    internal const int DefinitionVersion = 1;

    private readonly IScheduledTaskStore _store;
    private readonly IBackgroundTaskEnvironment _environment;
    private readonly ActionLogger? _logger;

    public BackgroundTaskManager(
        IScheduledTaskStore store,
        IBackgroundTaskEnvironment environment,
        ActionLogger? logger = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _environment = environment ?? throw new ArgumentNullException(nameof(environment));
        _logger = logger;
    }

    /// <summary>Why this copy cannot schedule the task, in the user's own words.</summary>
    public string? WhyItCannotSchedule()
    {
        if (!_environment.IsPortable)
        {
            // An installed copy can still be refused by the rules. When they allow scheduling, the
            // Reason returned here may be null.
            return BackgroundTaskRules.Decide(_environment.Facts()).Reason;
        }
        return "Autopilot and Watchdog need Brightfix installed on this PC. A copy run from a USB drive or a folder never schedules anything, so it leaves nothing running behind when the drive is unplugged.";
    }

    /// <summary>
    /// Makes the task match the settings, or removes it when nothing is on.
    /// </summary>
    public TaskSyncResult Sync(PlusSettings settings, TechnicianAccess access, DateTime nowLocal)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(access);

        // A portable copy never schedules anything, and has to say so when one is asked for.
        if (_environment.IsPortable)
        {
            return new TaskSyncResult(TaskSyncAction.NotAllowed, WhyItCannotSchedule());
        }

        // An edition that cannot have something cannot schedule it behind the user's back either.
        bool autopilot = settings.AutopilotOn && Editions.Allows(access, Feature.Autopilot);
        bool watchdog = settings.WatchdogOn && Editions.Allows(access, Feature.Watchdog);
        bool startupHistory = settings.StartupHistoryOn && Editions.Allows(access, Feature.StartupHistory);

        if (!autopilot && !watchdog && !startupHistory)
        {
            // AnyOn only changes the logged reason for removal: no licence versus everything
            // switched off.
            return Remove(settings.AnyOn
                ? "Plus is not licensed on this copy"
                : "Autopilot, Watchdog and Startup Time History are all off");
        }

        // The rules are checked only after licensing, so an unlicensed configuration removes the
        // task instead of reporting NotAllowed.
        var facts = _environment.Facts();
        var verdict = BackgroundTaskRules.Decide(facts);
        if (!verdict.CanSchedule)
        {
            _logger?.Info(
                "Autopilot or Watchdog is on, but this copy does not schedule anything: " + verdict.Reason,
                LogId);
            return new TaskSyncResult(TaskSyncAction.NotAllowed, verdict.Reason);
        }

        var options = new BackgroundTaskOptions(
            facts.ExePath,
            facts.SignedInSid,
            facts.SignedInName ?? facts.SignedInSid,
            autopilot,
            settings.AutopilotDay,
            settings.AutopilotTime,
            watchdog,
            startupHistory);

        // If the task on disk already carries this marker, it is left untouched. Its boundaries
        // keep the times they were first built with.
        string marker = Marker(options);
        try
        {
            string? onDisk = _store.ReadXml(BackgroundTaskDefinition.FolderPath, BackgroundTaskDefinition.TaskName);
            // This is an ordinal substring test on the whole XML, so a Description edited by hand
            // that drops the marker forces a rewrite.
            if (onDisk is not null && onDisk.Contains(marker, StringComparison.Ordinal))
            {
                return new TaskSyncResult(TaskSyncAction.Unchanged);
            }

            string xml = BackgroundTaskManager.WithMarker(
                BackgroundTaskDefinition.BuildXml(options, nowLocal), marker);
            _store.Register(BackgroundTaskDefinition.FolderPath, BackgroundTaskDefinition.TaskName, xml);
            _logger?.Action(
                (onDisk is null ? "Created" : "Updated") + " the scheduled task " + BackgroundTaskDefinition.TaskPath
                    + ": " + BackgroundTaskDefinition.Description(options),
                LogId, "ITaskFolder.RegisterTask " + BackgroundTaskDefinition.TaskPath + " (create or update, interactive token)", xml);
            return new TaskSyncResult(TaskSyncAction.Registered);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _logger?.Warning("Could not schedule " + BackgroundTaskDefinition.TaskPath + ".", LogId, ex.Message);
            return new TaskSyncResult(TaskSyncAction.Failed, "Windows would not schedule Autopilot and Watchdog: " + Words.Sentence(ex.Message));
        }
    }

    /// <summary>
    /// Deletes the task. A task that is not there is not an error: the result is
    /// <see cref="TaskSyncAction.NotNeeded"/>.
    /// </summary>
    public TaskSyncResult Remove(string why)
    {
        if (_environment.IsPortable)
        {
            return new TaskSyncResult(TaskSyncAction.NotAllowed, WhyItCannotSchedule());
        }
        try
        {
            // A missing task is reported as NotNeeded and nothing is deleted or logged.
            if (_store.ReadXml(BackgroundTaskDefinition.FolderPath, BackgroundTaskDefinition.TaskName) is null)
            {
                return new TaskSyncResult(TaskSyncAction.NotNeeded);
            }
            _store.Delete(BackgroundTaskDefinition.FolderPath, BackgroundTaskDefinition.TaskName);
            _logger?.Action(
                $"Removed the scheduled task {BackgroundTaskDefinition.TaskPath}: {why}.",
                LogId, "ITaskFolder.DeleteTask " + BackgroundTaskDefinition.TaskPath, "Removed");
            return new TaskSyncResult(TaskSyncAction.Removed);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _logger?.Warning("Could not remove " + BackgroundTaskDefinition.TaskPath + ".", LogId, ex.Message);
            return new TaskSyncResult(TaskSyncAction.Failed, "Windows would not remove the scheduled task: " + Words.Sentence(ex.Message));
        }
    }

    /// <summary>
    /// A short hash of the options the task is built from, so an unchanged task is found with one
    /// string compare.
    /// </summary>
    internal static string Marker(BackgroundTaskOptions options)
    {
        // The path is upper-cased so that a difference only in letter case does not trigger a
        // rewrite. nowLocal is deliberately not part of the key.
        string key = string.Join("|", DefinitionVersion,
            options.ExePath.ToUpperInvariant(),
            options.UserSid,
            options.Autopilot,
            options.AutopilotDay,
            options.AutopilotTime.ToString("HH:mm", CultureInfo.InvariantCulture),
            options.Watchdog);
        // The suffix appears only when Startup Time History is on. With it off, the key is just
        // the seven joined fields.
        if (options.StartupHistory)
        {
            key += "|startup-history";
        }
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        // The 12 hex characters are the first 6 bytes of the hash, giving the form "[bf:" plus 12
        // lowercase hex digits plus "]".
        return "[bf:" + Convert.ToHexString(hash)[..12].ToLowerInvariant() + "]";
    }

    /// <summary>
    /// Puts the marker inside <c>RegistrationInfo</c> → <c>Description</c>, after its own words.
    /// </summary>
    internal static string WithMarker(string xml, string marker)
    {
        const string closeTag = "</Description>";
        int at = xml.IndexOf(closeTag, StringComparison.Ordinal);
        // If there is no close tag, the XML is returned without a marker. The next Sync then
        // cannot match it and will register the task again.
        return at < 0 ? xml : xml.Insert(at, " " + marker);
    }
}
