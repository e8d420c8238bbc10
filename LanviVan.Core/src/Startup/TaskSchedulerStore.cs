using System.Runtime.Versioning;
using LanviVan.Core.DeepStartup;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;

namespace LanviVan.Core.Startup;

/// <summary>
/// The scheduled-task store over Platform/TaskSchedulerCom.
///
/// The folder walk lives in Platform; the callback that tells which folders are Microsoft's is
/// supplied here. The register call reads the account name and logon type from the task XML.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class TaskSchedulerStore : IStartupTaskStore
{
    private const string ModuleId = "startup-manager";

    /// <summary>
    /// Never throws for a missing or failed Task Scheduler. It reports that through warnings and
    /// returns what was gathered, which may be empty, so callers can still show the other startup
    /// sources.
    /// </summary>
    public IReadOnlyList<ScheduledTaskRecord> ReadAll(ActionLogger logger, List<string> warnings,
        CancellationToken cancellationToken)
    {
        var records = new List<ScheduledTaskRecord>();
        // Records are added as the walk finds them, so a walk that fails part way still hands back
        // the tasks it read before failing. The folder test is passed in so that the walk in
        // Platform needs no knowledge of which folders belong to Microsoft.
        var walk = TaskSchedulerCom.Walk(records.Add, logger, ModuleId, cancellationToken, StartupTasks.IsMicrosoftFolder);
        // Checked before Failed because a scheduler that is not available has nothing to fail on,
        // and the user sees a different message for each case.
        if (!walk.Available) { warnings.Add("Task Scheduler is not available, so scheduled tasks were not checked."); return records; }
        if (walk.Failed) { warnings.Add("Could not read the scheduled tasks."); return records; }
        // Single unreadable tasks or folders are expected and only go to the debug log. Raising
        // them as warnings would flag a fault on most machines.
        if (walk.Unreadable > 0) logger.Debug($"{walk.Unreadable} scheduled tasks or folders could not be read and were skipped.", ModuleId);
        return records;
    }

    public ScheduledTaskRecord? Find(string path) => TaskSchedulerCom.Find(path);

    public void SetEnabled(string path, bool enabled) => TaskSchedulerCom.SetEnabled(path, enabled);

    /// <summary>
    /// The xml is expected to be a full task definition, since the account and logon type used to
    /// register it come from inside it rather than from the caller.
    /// </summary>
    public void Register(string path, string xml)
    {
        var (name, logon) = TaskXml.RegistrationLogon(xml);
        TaskSchedulerCom.Register(path, xml, name, logon);
    }
}
