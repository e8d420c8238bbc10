using LanviVan.Core.Logging;
using LanviVan.Core.Platform;

namespace LanviVan.Core.Startup;

/// <summary>
/// Where the startup manager reads and changes scheduled tasks. The real one is Task Scheduler;
/// tests hand over their own so the judging can be checked without Windows.
/// </summary>
public interface IStartupTaskStore
{
    /// <summary>Every task outside Microsoft's folders; failures go to <paramref name="warnings"/>.</summary>
    IReadOnlyList<ScheduledTaskRecord> ReadAll(ActionLogger logger, List<string> warnings, CancellationToken cancellationToken);

    /// <summary>The task at this path read fresh, or null when it is gone.</summary>
    ScheduledTaskRecord? Find(string path);

    void SetEnabled(string path, bool enabled);

    /// <summary>Registers a task again from its full XML definition.</summary>
    void Register(string path, string xml);
}
