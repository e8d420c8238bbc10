using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace LanviVan.Core.Platform;

/// <summary>
/// Mains or battery, and how full the battery is, from <c>GetSystemPowerStatus</c>. Every answer is null when
/// Windows does not know, never a guess.
/// </summary>
[SupportedOSPlatform("windows")]
public static class PowerSource
{
    /// <summary>True on mains, false on battery, null when unknown.</summary>
    public static bool? IsOnAcPower()
        => Read() is { } status ? status.ACLineStatus switch { 0 => false, 1 => true, _ => null } : null;

    /// <summary>The battery's charge in percent, or null with no battery or when unknown (255).</summary>
    public static int? BatteryPercent()
        => Read() is { } status && status.BatteryLifePercent <= 100 && HasBattery(status) ? status.BatteryLifePercent : null;

    /// <summary>True when a system battery is present. A failed read counts as none.</summary>
    public static bool HasBattery() => Read() is { } status && HasBattery(status);

    // BatteryFlag 128 is "no system battery" and 255 is "unknown status".
    private static bool HasBattery(SystemPowerStatus status) => status.BatteryFlag != 255 && (status.BatteryFlag & 128) == 0;

    private static SystemPowerStatus? Read() => GetSystemPowerStatus(out var status) ? status : null;

    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus
    {
        public byte ACLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);
}
