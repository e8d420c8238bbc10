namespace LanviVan.Core.Drivers;

/// <summary>
/// Result of attempting to roll a driver update back to its prior version.
/// </summary>
public sealed record DriverRollbackOutcome(bool Succeeded, bool NeedReboot, int Win32Error);
