namespace LanviVan.Core.Hardware;

/// <summary>What <see cref="MemorySpeed"/> makes of the speed the memory runs at against what it is rated for.</summary>
public enum SpeedVerdict
{
    Unknown,
    AtRated,
    BelowRated,
    AtStandardSpeed,
    AtFourStickLimit,
    BelowFourStickLimit,
    FourSticksNoTable,
}
