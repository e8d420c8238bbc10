namespace LanviVan.Core.Licensing;

/// <summary>
/// The Technician mode trial's own local record: when it was first used, when it was last seen,
/// the last day counted and how many days have been seen.
/// </summary>
public sealed record TrialRecord(
    DateTimeOffset FirstUse,
    DateTimeOffset LastSeen,
    DateOnly LastDay,
    int DaysSeen);
