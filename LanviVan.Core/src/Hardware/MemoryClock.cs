namespace LanviVan.Core.Hardware;

/// <summary>
/// CPU memory-controller frequency bounds. For DDR5/DDR4, MT/s is twice
/// the actual clock.
/// </summary>
public sealed record MemoryClock(
    int? ActualMts,
    int? MaxMts,
    bool FirmwareReportedMhz);
