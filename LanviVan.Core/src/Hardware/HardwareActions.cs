namespace LanviVan.Core.Hardware;

/// <summary>A page-file change the caller has confirmed.</summary>
public sealed record PageFileChange;

/// <summary>A memory-compression change the caller has confirmed.</summary>
public sealed record CompressionChange;

/// <summary>A memory-test schedule change the caller has confirmed.</summary>
public sealed record MemoryTestChange;

/// <summary>A device the caller has confirmed turning back on.</summary>
public sealed record TurnOnDeviceChange(string DeviceId, string Name);

/// <summary>A re-scan the caller has confirmed.</summary>
public sealed record RescanDevicesChange;

/// <summary>An offline printer the caller has confirmed setting back online.</summary>
public sealed record PrinterOnlineChange(string PrinterName);
