using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanviVan.Core.Technician;

/// <summary>
/// What Windows has recorded of one battery.  Capacities can be absent where Windows
/// simply never recorded them — a battery's design capacity especially — which is a
/// different thing from zero and is kept that way.
/// </summary>
public sealed record BatteryDetails(
    string Name, string? Manufacturer, string? Chemistry,
    long? DesignCapacity, long? FullChargeCapacity, int? CycleCount);

/// <summary>One battery-report period: "Battery Capacity History" in the battery report.</summary>
public sealed record CapacityPoint(DateTime LocalEnd, long DesignCapacity, long FullChargeCapacity, int? CycleCount);
