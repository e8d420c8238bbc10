namespace LanviVan.Core.DriveOptimize;

/// <summary>What kind of drive a volume sits on, from the physical disks' MediaType.</summary>
public enum DriveKind
{
    /// <summary>Mixed, virtual or unreported media.</summary>
    Unknown,

    /// <summary>Every disk under the volume is a hard disk (MediaType 3).</summary>
    Hdd,

    /// <summary>Every disk under the volume is a solid-state drive (MediaType 4).</summary>
    Ssd,
}
