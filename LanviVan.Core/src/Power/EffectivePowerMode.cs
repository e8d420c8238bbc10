namespace LanviVan.Core.Power;

/// <summary>
/// Windows' <c>EFFECTIVE_POWER_MODE</c>, at its native numbers so the platform can cast the value it is handed.
/// </summary>
public enum EffectivePowerMode
{
    BatterySaver = 0,
    BetterBattery = 1,
    Balanced = 2,
    HighPerformance = 3,
    MaxPerformance = 4,
    GameMode = 5,
    MixedReality = 6,
}
