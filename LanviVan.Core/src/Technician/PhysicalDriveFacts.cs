using System;
using System.Collections.Generic;

namespace LanviVan.Core.Technician;

/// <summary>
/// One physical drive, as the operating system reports it, reduced to plain values.
/// </summary>
public sealed record PhysicalDriveFacts
{
    /// <summary>
    /// The required members mean any object initializer must still set DeviceId and Name, or the
    /// code will not compile.
    /// </summary>
    public PhysicalDriveFacts() { }

    /// <summary>The provider's identifier for the drive.</summary>
    public required string DeviceId { get; init; }

    /// <summary>Human-readable name of the drive.</summary>
    public required string Name { get; init; }

    /// <summary>
    /// Optional, unlike DeviceId and Name, so code reading it must handle null.
    /// </summary>
    public string? Model { get; init; }

    /// <summary>Firmware revision.</summary>
    public string? Firmware { get; init; }

    /// <summary>Null when the provider could not say.</summary>
    public int? BusType { get; init; }

    /// <summary>Null when the provider could not say.</summary>
    public int? MediaType { get; init; }

    /// <summary>
    /// Held as long because drive sizes overflow int. For example, 2 TB is 2,000,000,000,000 bytes,
    /// far above int.MaxValue of 2,147,483,647. Null stands apart from zero, so an unknown size is
    /// never shown as an empty drive.
    /// </summary>
    public long? SizeBytes { get; init; }

    /// <summary>Null when the provider could not say.</summary>
    public int? HealthStatus { get; init; }

    /// <summary>
    /// Zero or more operational status codes as the provider lists them; empty when the provider
    /// could not say at all.
    /// </summary>
    public IReadOnlyList<int> OperationalStatus { get; init; } = Array.Empty<int>();

    /// <summary>
    /// The drive's reliability counters, or null when none were read.
    /// </summary>
    public ReliabilityCounters Counters { get; init; }

    /// <summary>
    /// NVMe media health, or null when it is not available. <see cref="NvmeUnavailable"/> says why.
    /// </summary>
    public NvmeHealth? Nvme { get; init; }

    /// <summary>A short human reason when no <see cref="Nvme"/> payload is present.</summary>
    public string? NvmeUnavailable { get; init; }

    /// <summary>
    /// Every SMART attribute the drive reported; empty when none were read.
    /// </summary>
    public IReadOnlyList<SmartAttribute> Smart { get; init; } = Array.Empty<SmartAttribute>();

    /// <summary>
    /// Whether the drive's SMART status predicts a failure; null when it was not answered.
    /// </summary>
    public bool? SmartPredictsFailure { get; init; }

    /// <summary>Bus type 17 is NVMe.</summary>
    public bool IsNvme => BusType == 17;

    /// <summary>Bus type 7 is USB.</summary>
    public bool IsUsb => BusType == 7;

    /// <summary>Media type 3 is a hard disk drive.</summary>
    public bool IsHardDrive => MediaType == 3;
}
