namespace LanviVan.Core.Drivers;

/// <summary>
/// Everything needed to determine (from current device state alone, after the
/// machine has rebooted) whether a pending update took effect, and to roll it
/// back.
/// </summary>
public sealed record DriverChangeState(
    DriverUpdateInfo Update,
    string? DeviceInstanceId,
    string? DeviceName,
    InstalledDriver? Previous,
    bool IsFirmware,
    bool CanRollBack,
    bool BitLockerOn);
