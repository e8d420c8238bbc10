namespace LanviVan.Core.Drivers;

/// <summary>
/// One Windows PnP device from a <c>Win32_PnPEntity</c> walk. Pairs with
/// <see cref="InstalledDriver"/> on the driver side.
/// </summary>
/// <param name="InstanceId">PnP device instance identifier, or <c>null</c>.</param>
/// <param name="Name">Human-readable device name, or <c>null</c>.</param>
/// <param name="ProblemCode">Windows CM_PROB_* code. <c>0</c> means no problem.</param>
/// <param name="HardwareIds">Hardware IDs. Empty when the device reported none.</param>
/// <param name="CompatibleIds">Compatible IDs. Empty when the device reported none.</param>
public sealed record DeviceInfo(
    string? InstanceId,
    string? Name,
    int ProblemCode,
    IReadOnlyList<string> HardwareIds,
    IReadOnlyList<string> CompatibleIds);
