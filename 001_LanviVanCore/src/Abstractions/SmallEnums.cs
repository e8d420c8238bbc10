namespace LanviVan.Core.Reporting
{
    /// <summary>What became of an item between the first and the last check of a run; reports sort by it.</summary>
    public enum ItemOutcome
    {
        FixedByThisRun,
        FreedByThisRun,
        ChangedOnItsOwn,
        NewSinceStart,
        CouldNotRecheck,
        StillToDo,
        MoreFreeSpace = FreedByThisRun,
        DownOnYourOwn = ChangedOnItsOwn,
    }
}

namespace LanviVan.Core.Navigation
{
    /// <summary>Something a change needs afterwards before it shows, such as a restarted print queue.</summary>
    public enum ChangeHint
    {
        None,
        PrintQueue,
        IconCache,
    }
}

namespace LanviVan.Core.Logging
{
    /// <summary>How an entry of the action log is written; at most seven letters, as the log line pads to that.</summary>
    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error,
        Action,
    }
}

namespace LanviVan.Core.Watchdog
{
    /// <summary>A watched fact, keyed by scope ("machine" or a user's) and id, whose value later scans compare.</summary>
    internal interface IScopedFact
    {
        string Scope { get; }

        string Id { get; }

        string Value { get; }
    }
}

// Procedures/ProcedurePlan.cs imports this namespace; nothing in it is used yet.
namespace LanviVan.Core.SystemInfo
{
}
