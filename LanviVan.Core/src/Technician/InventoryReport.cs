using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using LanviVan.Core.Applications;
using LanviVan.Core.Drivers;
using LanviVan.Core.Hardware;

namespace LanviVan.Core.Technician;

/// <summary>
/// Hardware and software inventory of a machine: chassis and firmware identity, board, processors,
/// memory, graphics, disks, volumes, TPM and Secure Boot, the Windows build and its activation, the
/// installed programs, the Microsoft Store apps, the driver packages and the problem devices. Every
/// part starts out empty so that a partially collected report is still usable.
/// </summary>
public sealed record InventoryReport
{
    /// <summary>When the report was built, in the machine's own zone.</summary>
    public DateTimeOffset CollectedLocal { get; init; }

    /// <summary>The version of the product that produced the report.</summary>
    public string ProductVersion { get; init; } = "";

    /// <summary>Chassis identity.</summary>
    public MachineInfo Machine { get; init; } =
        new(null, null, null, null, null, Array.Empty<int>(), false);

    /// <summary>Firmware identity.</summary>
    public BiosInfo Bios { get; init; } = new(null, null, null);

    /// <summary>Motherboard identity.</summary>
    public BoardInfo Board { get; init; } = new(null, null, null);

    /// <summary>Processors.</summary>
    public IReadOnlyList<CpuInfo> Processors { get; init; } = Array.Empty<CpuInfo>();

    /// <summary>Total physical memory in bytes.</summary>
    public long? TotalMemoryBytes { get; init; }

    /// <summary>The installed memory sticks.</summary>
    public IReadOnlyList<DimmInfo> MemorySticks { get; init; } = Array.Empty<DimmInfo>();

    /// <summary>Graphics adapters.</summary>
    public IReadOnlyList<GpuInfo> Graphics { get; init; } = Array.Empty<GpuInfo>();

    /// <summary>Physical disks.</summary>
    public IReadOnlyList<DiskInfo> Disks { get; init; } = Array.Empty<DiskInfo>();

    /// <summary>Storage volumes.</summary>
    public IReadOnlyList<DriveSummary> DriveHealth { get; init; } = Array.Empty<DriveSummary>();

    /// <summary>TPM presence, enabled state and vendor.</summary>
    public TpmInfo Tpm { get; init; } = new(false, false, null, null, null, null, null, null);

    /// <summary>Secure Boot state; null when unknown.</summary>
    public int? SecureBoot { get; init; }

    /// <summary>Windows edition and build.</summary>
    public WindowsInfo Windows { get; init; } = new(null, null, null, null, null, null, null, null);

    /// <summary>Licence state.</summary>
    public ActivationInfo Activation { get; init; } = new(false, null, null, null, null);

    /// <summary>Installed programs.</summary>
    public IReadOnlyList<ProgramInfo> Programs { get; init; } = Array.Empty<ProgramInfo>();

    /// <summary>Microsoft Store applications; null when unknown.</summary>
    public int? StoreApps { get; init; }

    /// <summary>Installed driver packages.</summary>
    public IReadOnlyList<DriverInfo> Drivers { get; init; } = Array.Empty<DriverInfo>();

    /// <summary>Whether the device enumerator could be queried; when false, an empty
    /// <see cref="ProblemDevices"/> means unknown rather than healthy.</summary>
    public bool DevicesReadable { get; init; } = true;

    /// <summary>Devices with a driver problem code.</summary>
    public IReadOnlyList<PnpProblem> ProblemDevices { get; init; } = Array.Empty<PnpProblem>();
}
