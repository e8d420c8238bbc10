namespace LanviVan.Core.Drivers;

/// <summary>
/// The machine under the driver-update page: Windows Update policy and search, the devices, the firmware
/// conditions, installing one update and rolling a driver back.
/// </summary>
public interface IDriverPlatform
{
    /// <summary>The Windows Update policy values that decide whether driver updates are managed.</summary>
    DriverPolicyFacts ReadPolicy();

    /// <summary>Asks Windows Update for the driver and firmware updates this PC can have.</summary>
    Task<DriverSearchResult> SearchAsync(CancellationToken cancellationToken);

    /// <summary>Every PnP device present.</summary>
    IReadOnlyList<DeviceInfo> Devices();

    /// <summary>Power, battery and BitLocker, for firmware.</summary>
    FirmwareConditions Conditions();

    /// <summary>The driver a device runs on now, or null when it has none or it could not be read.</summary>
    InstalledDriver? InstalledDriverFor(string? deviceInstanceId);

    /// <summary>Downloads and installs one update by its Windows Update id.</summary>
    Task<DriverInstallOutcome> InstallAsync(string updateId, CancellationToken cancellationToken);

    /// <summary>Rolls a device's driver back to the one it had before.</summary>
    DriverRollbackOutcome Rollback(string deviceInstanceId);
}
