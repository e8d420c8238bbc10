namespace LanviVan.Core.Background;

/// <summary>
/// What happened when we asked Windows to make <c>\Brightfix\Background</c> match the settings.
/// </summary>
public enum TaskSyncAction
{
    /// <summary>Already exactly right; nothing was rewritten, because nothing had changed.</summary>
    Unchanged,
    /// <summary>Created, or updated in place.</summary>
    Registered,
    /// <summary>Deleted, because nothing is on any more.</summary>
    Removed,
    /// <summary>Neither on before nor needed now.</summary>
    NotNeeded,
    /// <summary>On, but this copy may not schedule it: a portable copy, or the rules said no.</summary>
    NotAllowed,
    /// <summary>Windows itself refused.</summary>
    Failed,
}

/// <summary>
/// The outcome of syncing or removing <c>\Brightfix\Background</c>.
/// </summary>
public sealed record TaskSyncResult(TaskSyncAction Action, string? Message = null)
{
    /// <summary>
    /// An unchanged task counts as scheduled just as much as one that was freshly registered.
    /// </summary>
    public bool IsScheduled => Action is TaskSyncAction.Registered or TaskSyncAction.Unchanged;
}
