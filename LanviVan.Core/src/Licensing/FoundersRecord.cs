namespace LanviVan.Core.Licensing;

/// <summary>
/// When this PC was first seen, when it claimed, and when it was last seen.
/// </summary>
public sealed record FoundersRecord(DateTimeOffset FirstSeen, DateTimeOffset? ClaimedAt, DateTimeOffset LastSeen);
