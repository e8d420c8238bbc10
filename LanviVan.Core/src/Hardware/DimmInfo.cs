namespace LanviVan.Core.Hardware;

/// <summary>
/// One installed stick of RAM. Fields mirror the SMBIOS <c>Win32_PhysicalMemory</c>
/// columns.
/// </summary>
/// <remarks>
/// The PartNumber and Manufacturer identify the module: a socketed DIMM's PartNumber
/// is usually its retail model string (e.g. <c>KHX2400C14/4G</c>) whereas memory-down
/// slots often report a generic <c>"Part Number Not Defined"</c>.
/// </remarks>
public sealed record DimmInfo(
    string? BankLabel,
    string? DeviceLocator,
    long? CapacityBytes,
    int? Speed,
    int? ConfiguredClockSpeed,
    int? SmbiosMemoryType,
    string? PartNumber,
    string? Manufacturer);
