namespace LanviVan.Core.Drivers;

/// <summary>
/// Snapshot of the environment at the moment the update plan is computed,
/// surfaced as informational warnings only (no Intel-style hard block). Any
/// individual signal the platform can't read is null rather than a false.
/// </summary>
public sealed record FirmwareConditions(
    bool? OnAcPower,
    int? BatteryPercent,
    bool HasBattery,
    bool? OsVolumeBitLocker);
