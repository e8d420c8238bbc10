namespace LanviVan.Core.Hardware;

/// <summary>One run of identical DIMMs: the module part number, capacity,
/// count and its label-rated specification.</summary>
public sealed record DimmGroup(
    string PartNumber,
    long? CapacityBytes,
    int Count,
    RatedMemory Rated);
