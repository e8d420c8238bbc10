/*
 * Declares immutable record types for disks and their partitions, TPM state and Windows details,
 * with each DiskInfo holding a read-only list of PartitionInfo.
 */
using System;
using System.Collections.Generic;

namespace LanviVan.Core.Technician
{
    /// <summary>
    /// The last four parameters default to null, so callers may leave them out.
    /// </summary>
    public sealed record PartitionInfo(
        int DiskNumber,
        int PartitionNumber,
        string? DriveLetter,
        long SizeBytes,
        string Kind,
        long? FreeBytes = null,
        string? FileSystem = null,
        string? Label = null);

    /// <summary>
    /// Record equality compares Partitions with the list object's own Equals, which for ordinary
    /// lists is reference equality.
    /// </summary>
    public sealed record DiskInfo(
        int Number,
        string Name,
        string? BusType,
        string? MediaType,
        long? SizeBytes,
        string? PartitionStyle,
        bool IsBoot,
        bool IsSystem,
        IReadOnlyList<PartitionInfo> Partitions);

    /// <summary>
    /// The nullable bools allow a third, unset state besides true and false.
    /// </summary>
    public sealed record TpmInfo(
        bool CouldRead,
        bool Present,
        string? SpecVersion,
        bool? Enabled,
        bool? Activated,
        bool? Ready,
        string? Manufacturer,
        string? ManufacturerVersion);

    public sealed record WindowsInfo(
        string? Caption,
        string? EditionId,
        string? DisplayVersion,
        string? Build,
        string? Architecture,
        DateTime? InstallDate,
        string? ComputerName,
        string? UserName);
}
