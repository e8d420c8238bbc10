namespace LanviVan.Core.Hardware;

/// <summary>
/// A Device Manager problem as observed from a WMI <c>Win32_PnPEntity</c> with
/// <c>ConfigManagerErrorCode != 0</c>. Common for hidden peripherals that the user
/// never bothered to reinstall drivers for, or for hardware from a brand known to
/// ship buggy bundled bloatware (Samsung Magician, Razer Synapse orphans, etc.).
/// </summary>
/// <param name="Name">Friendly device name (e.g., "Razer Core X").</param>
/// <param name="DeviceId">Full WMI DeviceID for forensic cross-reference.</param>
/// <param name="PnpClass">Class GUID label (e.g., "USB", "HIDClass").</param>
/// <param name="Manufacturer">Vendor string from the driver INF.</param>
/// <param name="Code">ConfigManagerErrorCode — non-zero means there's a problem.</param>
public sealed record PnpProblem(
    string Name,
    string DeviceId,
    string PnpClass,
    string Manufacturer,
    int    Code);

/// <summary>
/// Display adapter current mode vs. its capability list.
/// Records what mode Windows is actually delivering and the maximum refresh
/// rate the attached monitor's EDID advertises for the current resolution.
/// A mismatch is the classic symptom of a buggy vendor utility (e.g., Samsung
/// Magician's "super-resolution" filter) leaving Windows in a degraded mode
/// after uninstall.
/// </summary>
public sealed record DisplayInfo(
    string Name,
    int    Width,
    int    Height,
    int    CurrentHz,
    int?   MaxHzAtResolution);

/// <summary>
/// Installed printer with its offline flag.
/// Printers stuck in "OFFLINE" state with no obvious cause are almost always
/// the residue of a vendor utility that installed a virtual printer driver
/// (Magician, NVIDIA Broadcast Output, Mobile Connect orphans).
/// </summary>
public sealed record PrinterInfo(
    string Name,
    bool   WorkOffline);

/// <summary>
/// SMART counter snapshot for a physical drive.
/// Not a full SMART dump — only the counters that signal a real RMA trigger:
/// wear percentage, sustained temperature, and error counts. Reading these
/// via WMI avoids the need for vendor SDKs (Magician, Dashboard, NVMe Cockpit).
/// Any field may be null when the drive or storage stack doesn't expose it;
/// we never invent values.
/// </summary>
public sealed record DriveWear(
    string Name,
    string DeviceId,
    int?   WearPercent,
    int?   TemperatureC,
    long?  ReadErrorsUncorrected,
    long?  WriteErrorsUncorrected);

/// <summary>
/// Battery wear snapshot.
/// Design vs. full-charge capacity exposes the degradation ratio — a new
/// battery's full-charge capacity is close to design; a worn one drifts
/// down over cycles. Cycle count is informational on recent Windows builds
/// and may be null on older firmware.
/// </summary>
public sealed record BatteryWear(
    string Name,
    long?  DesignCapacity,
    long?  FullChargeCapacity,
    int?   CycleCount);
