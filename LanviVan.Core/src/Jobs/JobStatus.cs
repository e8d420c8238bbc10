namespace LanviVan.Core.Jobs;

/// <summary>Where a customer job stands. Saved by name in job files.</summary>
public enum JobStatus
{
    /// <summary>Being worked on. Zero, so a new job is open.</summary>
    Open = 0,

    /// <summary>Paused until the customer answers.</summary>
    WaitingOnCustomer,

    /// <summary>Done; nothing more is attached to it.</summary>
    Closed,
}
