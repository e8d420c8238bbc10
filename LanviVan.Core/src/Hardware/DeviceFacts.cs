namespace LanviVan.Core.Hardware;

/// <summary>
/// All the device, printer and drive facts one probe pass produced — gathered together because every
/// surface that watches hardware re-probes the whole of it each cycle and each diffs its own slice
/// (hardware's devices; the dashboard's devices and drive; printers' printer set; power's batteries;
/// memory's drive), so one probe order rather than five surfaces each asking in their own order.
/// </summary>
public sealed record DeviceFacts
{
    /// <summary><see langword="false"/> when the device enumeration itself could not complete on this
    /// pass (a <c>devcon</c> timeout, a CIM exception) — so <see cref="Problems"/> is genuinely empty
    /// rather than empty because enumeration failed, and the held device findings are safe to keep.</summary>
    public bool DevicesReadable { get; init; } = true;

    /// <summary>
    /// Defaults to empty, so a record built without device results reads as having no problems;
    /// check DevicesReadable before treating an empty list as a clean pass.
    /// </summary>
    public IReadOnlyList<PnpProblem> Problems { get; init; } = Array.Empty<PnpProblem>();

    /// <summary>
    /// Defaults to false, so a rescan is offered only when the probe pass sets this.
    /// </summary>
    public bool CanRescan { get; init; }

    /// <summary>The attached displays behind the Device Manager's <c>Monitors</c> node — gathered here
    /// (via the GDI probe, the same one the resolution surfaces use) precisely so the Device Manager's
    /// read-only monitor report and its once-per-connect adapter match come off the same fetch.</summary>
    public IReadOnlyList<DisplayInfo> Displays { get; init; } = Array.Empty<DisplayInfo>();

    /// <summary>Why <see cref="Displays"/> is empty when the GDI probe itself failed — surfaced as the
    /// Device Manager's <c>Monitors</c> node reason rather than a misleading "no displays attached".
    /// <see langword="null"/> whenever the probe succeeded, even when it found no displays.</summary>
    public string? DisplaysUnavailableReason { get; init; }

    /// <summary>
    /// Empty rather than null by default, so each surface can diff this slice without a null check.
    /// </summary>
    public IReadOnlyList<PrinterInfo> Printers { get; init; } = Array.Empty<PrinterInfo>();

    public IReadOnlyList<DriveWear> Drives { get; init; } = Array.Empty<DriveWear>();

    /// <summary>
    /// Stands apart from Batteries and defaults to false, so a record that fills only Batteries
    /// still reports no battery; set both together.
    /// </summary>
    public bool HasBattery { get; init; }

    public IReadOnlyList<BatteryWear> Batteries { get; init; } = Array.Empty<BatteryWear>();
}
