namespace LanviVan.Core.Progress;

/// <summary>
/// One expected stage of a run, in the order it runs. <see cref="Expected"/> is
/// how long it is expected to take, or null when that is unknown.
/// </summary>
public sealed record PlannedPhase(string Key, TimeSpan? Expected);

/// <summary>
/// One stage that ran, and how long it actually took — what the run's closing
/// recap lists.
/// </summary>
public sealed record MeasuredPhase(string Key, TimeSpan Took);
