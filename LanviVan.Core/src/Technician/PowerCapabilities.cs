namespace LanviVan.Core.Technician;

/// <summary>
/// What this machine can promise about a power button press.
/// </summary>
/// <param name="BatteriesPresent">Whether batteries are present.</param>
/// <param name="BatteriesAreShortTerm">Whether the batteries are short-term only.</param>
/// <param name="ModernStandby">Whether Windows reports Modern Standby / Connected Standby.</param>
public sealed record PowerCapabilities(
    bool BatteriesPresent,
    bool BatteriesAreShortTerm,
    bool ModernStandby);
