namespace LanviVan.Core.Hardware;

/// <summary>
/// A module's label-rated specification, before profile (XMP/EXPO) overlay.
/// Brand is the colloquial trade name (e.g. "DDR4-3000").
/// </summary>
public sealed record RatedMemory(
    string Brand,
    int Mts,
    int? CasLatency,
    MemoryGeneration Generation);
