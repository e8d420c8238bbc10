namespace LanviVan.Core.SlowPc;

/// <summary>
/// The outcome of one observation: how long it was asked to run, the readings
/// it actually took, and whether the operator stopped it early.
/// </summary>
public sealed record SlowPcRun
{
    /// <summary>
    /// Every reading taken, in order. May hold fewer than <see cref="RequestedSeconds"/>
    /// worth of readings if the run was stopped.
    /// </summary>
    public IReadOnlyList<SlowPcSample> Samples { get; init; } = [];

    /// <summary>The interval the operator asked for. The ask never changes.</summary>
    public int RequestedSeconds { get; init; }

    /// <summary>
    /// True when the observation ended early on request — and a run stopped
    /// after two minutes is assessed as honestly as one that ran the full thirty.
    /// </summary>
    public bool Stopped { get; init; }

    /// <summary>
    /// What ran while the observation did, heaviest first — each sample's
    /// busiest processes folded together. Empty where the host could not
    /// enumerate processes.
    /// </summary>
    public IReadOnlyList<ProcessActivity> Processes { get; init; } = [];

    /// <summary>
    /// What the observation did not account for, and why each one matters.
    /// </summary>
    public IReadOnlyList<string> NotAdded { get; init; } = [];

    /// <summary>The disk whose load the samples describe — "_Total" where Windows would not name one.</summary>
    public string? DiskInstance { get; init; }
}
