using System.Globalization;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Platform;

namespace LanviVan.Core.Drivers;

/// <summary>
/// The decisions behind the driver pages, with no Windows in them: whether driver updates are someone else's to
/// decide, which device an update is for, what counts as firmware, and when firmware must wait.
/// </summary>
public static class DriverRules
{
    /// <summary>The battery level below which firmware is not installed.</summary>
    public const int FirmwareMinimumBatteryPercent = 50;

    /// <summary>
    /// The reason this PC's driver updates are managed, or null when they are not. Drivers are left out of
    /// Windows Update by Group Policy or by MDM, or the PC is pointed at WSUS and the driver source policy
    /// does not send drivers back to Windows Update (0 is "Windows Update" for that policy).
    /// </summary>
    public static string? ManagedReason(DriverPolicyFacts policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        if (policy.ExcludeDriversPolicy == 1 || policy.ExcludeDriversMdm == 1)
        {
            return DriverWording.Managed;
        }

        return policy.UsesWsus && policy.DriverSourcePolicy != 0 ? DriverWording.Managed : null;
    }

    /// <summary>An HRESULT the way Windows writes it, e.g. <c>0x80240022</c>.</summary>
    public static string Hex(int hresult) => UpdateErrors.Format(hresult);

    /// <summary>
    /// The devices an update is for: those listing its hardware id among their hardware ids first, then those
    /// listing it among their compatible ids. Ids are compared ignoring case, as Windows compares them.
    /// </summary>
    public static IEnumerable<DeviceInfo> DevicesFor(DriverUpdateInfo update, IEnumerable<DeviceInfo> devices)
    {
        string? id = update.DriverHardwareId?.Trim();
        if (string.IsNullOrEmpty(id))
        {
            return [];
        }

        List<DeviceInfo> all = [.. devices];
        var exact = all.Where(d => d.HardwareIds.Any(h => string.Equals(h, id, StringComparison.OrdinalIgnoreCase)));
        var compatible = all.Where(d => !d.HardwareIds.Any(h => string.Equals(h, id, StringComparison.OrdinalIgnoreCase))
                                        && d.CompatibleIds.Any(c => string.Equals(c, id, StringComparison.OrdinalIgnoreCase)));
        return exact.Concat(compatible);
    }

    /// <summary>Windows Update files firmware under the driver class "Firmware".</summary>
    public static bool IsFirmware(string? driverClass)
        => string.Equals(driverClass?.Trim(), "Firmware", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A driver can be rolled back only when its device has a driver now to go back to; firmware never can.
    /// </summary>
    public static bool CanRollBack(bool firmware, InstalledDriver? installed) => !firmware && installed is not null;

    /// <summary>
    /// Why firmware cannot be installed now, or null when it can: on battery, or with the battery below
    /// <see cref="FirmwareMinimumBatteryPercent"/>. A reading Windows could not give blocks nothing.
    /// </summary>
    public static string? FirmwareBlock(FirmwareConditions conditions)
    {
        ArgumentNullException.ThrowIfNull(conditions);
        if (conditions.OnAcPower == false)
        {
            return DriverWording.PlugIn;
        }

        return conditions.HasBattery && conditions.BatteryPercent < FirmwareMinimumBatteryPercent
            ? DriverWording.ChargeFirst
            : null;
    }

    /// <summary>The firmware updates among the ticked changes.</summary>
    public static IReadOnlyList<DriverChangeState> TickedFirmware(IEnumerable<PlannedChange> ticked)
        => [.. ticked.Select(c => c.State).OfType<DriverChangeState>().Where(s => s.IsFirmware)];

    /// <summary>A Windows Update result code (<c>OperationResultCode</c>) in words.</summary>
    public static string ResultWords(int resultCode) => resultCode switch
    {
        0 => "Windows Update did not start the install.",
        1 => "Windows Update had not finished the install.",
        2 => "Installed.",
        3 => "Installed, but Windows Update reported errors along the way.",
        4 => "Windows Update could not install it.",
        5 => "Windows Update stopped the install before it finished.",
        _ => $"Windows Update gave an unknown result ({resultCode.ToString(CultureInfo.InvariantCulture)}).",
    };
}
