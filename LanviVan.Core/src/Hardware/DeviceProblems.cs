using System.Management;
using System.Runtime.Versioning;
using LanviVan.Core.Abstractions;

namespace LanviVan.Core.Hardware;

/// <summary>
/// One Device Manager problem, said the way it is shown: the short words, what it means and how bad
/// it is.
/// </summary>
public sealed record DeviceProblemText(
    int Code,
    string Short,
    string Explanation,
    FindingSeverity Severity,
    bool PointToOptionalUpdates);

/// <summary>
/// Device Manager error codes. These numbers are what Windows reports (CM_PROB_* from the SDK), and
/// they are what every Event Viewer event and every problem report quotes, so they cannot be
/// invented. The text is a plain-English summary of the same codes, written for this reader.
/// </summary>
/// <remarks>
/// Kept free of WMI so the words and the rules that decide what is looked at and what is said are
/// tested with no hardware - the tests button run these.
/// </remarks>
public static class DeviceProblemCodes
{
    public const int NotConnected = 45;
    public const int TurnedOff = 22;

    /// <summary>
    /// The severity is Warning unless a table row gives a lower one.
    /// </summary>
    static DeviceProblemText Make(
        int code, string shortText, string explanation, bool pointToUpdates,
        FindingSeverity severity = FindingSeverity.Warning)
        => new(code, shortText, explanation, severity, pointToUpdates);

    // the codes Windows actually reports; anything else is still shown, with what is known about it
    static readonly Dictionary<int, DeviceProblemText> Table = new DeviceProblemText[]
    {
        Make(1, "Not set up correctly", "Windows could not set this device up. Its driver may be missing or the wrong one.", true),
        Make(3, "Driver may be damaged", "The driver for this device may be damaged, or Windows was short of resources when it started.", true),
        Make(10, "Cannot start", "Windows found this device but it would not start. This usually means its driver is missing, out of date or does not suit this version of Windows.", true),
        Make(12, "Not enough free resources", "This device cannot find enough free resources to work. Another device may be using what it needs.", false),
        Make(14, "Needs a restart", "This device will work after the computer restarts.", false, FindingSeverity.Info),
        Make(18, "Driver needs reinstalling", "The driver for this device needs to be installed again.", true),
        Make(19, "Settings are damaged", "Windows cannot start this device because its setup information is incomplete or damaged.", true),
        Make(21, "Being removed", "Windows is removing this device. It disappears after a restart.", false, FindingSeverity.Info),
        Make(22, "Turned off", "This device was turned off in Device Manager. That is usually done on purpose, so it is only listed here for your information.", false, FindingSeverity.Info),
        Make(24, "Not present or not working", "This device is not present, is not working properly, or does not have all its drivers.", true),
        Make(28, "No driver", "Windows has no driver for this device, so it cannot use it.", true),
        Make(31, "Not working properly", "Windows could not load the driver this device needs, so the device is not working properly.", true),
        Make(32, "Driver service is turned off", "The service this device's driver needs is turned off.", true),
        Make(37, "Driver failed to start", "Windows could not start the driver for this device.", true),
        Make(39, "Driver missing or damaged", "Windows cannot load the driver for this device. The driver may be damaged or missing.", true),
        Make(43, "Stopped after reporting a problem", "Windows stopped this device because it reported a problem. Unplugging it and plugging it back in, or a restart, sometimes clears this.", true),
        Make(45, "Not connected", "This device is not connected right now.", false, FindingSeverity.Info),
        Make(52, "Driver signature could not be checked", "Windows cannot confirm who made the driver for this device, so it will not load it.", true),
    }.ToDictionary(t => t.Code);

    /// <summary>The codes Windows is known to report, for the tests to check against.</summary>
    public static IReadOnlyCollection<int> KnownCodes => Table.Keys;

    /// <summary>
    /// What to say about a code. Code 45 is shown as "Not connected" with no worry, because a device
    /// with nothing plugged into it is normal. A code that is not in the table is still shown -
    /// Windows has many that are rare but real - with the number and a note to search it.
    /// </summary>
    public static DeviceProblemText Describe(int code)
        => Table.TryGetValue(code, out var text)
            ? text
            : new DeviceProblemText(
                code,
                "Has a problem",
                $"Windows reports a problem with this device (Device Manager code {code}).",
                FindingSeverity.Warning,
                PointToOptionalUpdates: true);

    /// <summary>
    /// Whether a device at this code is worth saying anything about. Code 45 (not connected) is the
    /// ordinary state of a network cable, a headset or a phone that is not plugged in.
    /// </summary>
    public static bool IsReported(int code) => code != 0 && code != NotConnected;

    /// <summary>
    /// Whether it makes sense to turn a device off, or on again. Display and storage devices are
    /// never offered it: disabling the screen or the system drive would take the PC away from its
    /// owner.
    /// </summary>
    public static bool CanOfferTurnOn(string pnpClass)
    {
        // A blank class is never offered the switch, since there is nothing to tell it is
        // harmless.
        if (string.IsNullOrWhiteSpace(pnpClass))
            return false;

        // Class names are trimmed and compared ignoring case, so " display" is still refused.
        return !NeverTurnOnClasses.Contains(pnpClass.Trim());
    }

    static readonly HashSet<string> NeverTurnOnClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "Display", "DiskDrive", "HDC", "SCSIAdapter", "Volume", "VolumeSnapshot", "CDROM",
        "System", "Processor", "Computer", "Firmware", "SecurityDevices", "SoftwareComponent",
    };

    // A value inside a WQL query string has to have its backslashes doubled and its quotes escaped,
    // or the query breaks on a device instance id.
    public static string WqlString(string value)
        => value.Replace("\\", "\\\\").Replace("'", "\\'");
}

/// <summary>
/// The judgements a person's screen and storage get, which do not need a screen to check: the
/// refresh rate the screen could run at but is not, whether this is running under a virtual machine
/// (where the display, the network card and the processor are fakes), how worn a storage device is,
/// and what a drive's own error counters add up to.
/// </summary>
/// <remarks>
/// Kept here with the other device rules so the screen and the drive paths return the same answer
/// for the same situation, and so the tests button check them without reading any hardware.
/// </remarks>
public static class DeviceRules
{
    /// <summary>
    /// A display's connected refresh rate counts as the full rate this close to the highest the
    /// screen offers at the resolution in use. Some makers report the two a hertz or so apart even
    /// when neither is wrong.
    /// </summary>
    public const int RefreshMarginHz = 5;

    /// <summary>
    /// The highest refresh rate the screen reports at this resolution, or null if the list has no
    /// usable answer for it. A 1 Hz entry is ignored - Windows writes in it for modes it cannot
    /// really drive, and it is not the screen's rate.
    /// </summary>
    public static int? MaxRefreshAtResolution(IEnumerable<(int Width, int Height, int RefreshHz)> modes,
        int width, int height)
    {
        int? best = null;
        foreach (var (w, h, hz) in modes)
        {
            // A mode counts for either orientation, so a 1080x1920 mode matches a screen running
            // at 1920x1080.
            if ((w == width && h == height || w == height && h == width) && hz > 1 &&
                (best is null || hz > best))
                best = hz;
        }
        return best;
    }

    /// <summary>
    /// Whether the screen is running at a clearly lower rate than it can. The wording of the point
    /// it adds is the app's; this is only which side of the line it falls on.
    /// </summary>
    public static bool RefreshWorthMentioning(int currentHz, int? maxHz)
        => currentHz > 1 && maxHz is not null && maxHz.Value > currentHz + RefreshMarginHz;

    /// <summary>
    /// Makers and model words that mean the hardware is a virtual machine's pretend hardware. The
    /// words come from what Windows names each machine type's devices: QEMU/KVM, Hyper-V, VMware,
    /// VirtualBox, Xen, Parallels. The display here is not a screen anyone can see, the network
    /// card connects to nothing, and the processor may be handed to the machine as it likes - so
    /// the faults a person or an app is shown there mean nothing.
    /// </summary>
    static readonly string[] VirtualMakers =
    {
        "VMware", "VirtualBox", "innotek", "QEMU", "Xen", "Parallels", "KVM", "Bochs", "Red Hat",
    };

    /// <summary>
    /// Whether a maker or model, joined together, belongs to a known virtual machine. Hyper-V names
    /// its model "Virtual Machine" and Xen names it "HVM domU".
    /// </summary>
    public static bool IsVirtualMachine(string? manufacturer, string? model)
    {
        // With both null this is a single space, which the next check treats as nothing known.
        var text = $"{manufacturer} {model}";
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // "Virtual Machine" is Hyper-V's model name on its own, which makes the maker not enough
        if ((model ?? "").Contains("Virtual Machine", StringComparison.OrdinalIgnoreCase))
            return true;

        if ((model ?? "").Contains("HVM domU", StringComparison.OrdinalIgnoreCase))
            return true;

        // The makers are matched anywhere in the joined maker and model, ignoring case.
        return VirtualMakers.Any(v => text.Contains(v, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// How bad a storage device's own error counters make it look. Any uncorrected read or write
    /// error is a warning, and so is wear of 80% or more; anything else is for information.
    /// </summary>
    public static FindingSeverity DriveSeverity(int? wearPercent, long? readErrorsUncorrected,
        long? writeErrorsUncorrected)
    {
        // Uncorrected errors are checked first, so they warn whatever the wear is; a missing
        // counter counts as none.
        if (readErrorsUncorrected is > 0 || writeErrorsUncorrected is > 0)
            return FindingSeverity.Warning;

        // Wear of 79% or unknown wear stays informational.
        if (wearPercent is >= 80)
            return FindingSeverity.Warning;

        return FindingSeverity.Info;
    }

    /// <summary>
    /// How much of its original full charge a battery still holds, as a whole percentage. Null
    /// when either figure is missing or not a sensible number (zero or negative design capacity,
    /// or a figure above 120%, which is some vendors reporting the raw charge scale rather than
    /// milliwatt-hours - the WMI path leaves those unset instead of showing a wrong 12000%).
    /// </summary>
    public static int? BatteryHealthPercent(long? designCapacity, long? fullChargeCapacity)
    {
        // A zero design capacity would divide by zero, so it is treated as missing.
        if (designCapacity is null or <= 0L || fullChargeCapacity is null or <= 0L)
            return null;

        // With a design of 50000 and a full charge of 42000 this is 84.0, returned as 84.
        var percent = fullChargeCapacity.Value * 100.0 / designCapacity.Value;
        // Readings from 100% up to 120% are shown as 100; 118.5% gives 100, while 12000% gives
        // null.
        return percent > 120.0 ? null : (int)Math.Round(Math.Min(percent, 100.0));
    }
}
