using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;
using Microsoft.Win32.SafeHandles;

namespace LanviVan.Core.Technician;

/// <summary>
/// Reads each physical drive's own account of its health: Windows' storage view and reliability counters, the
/// NVMe health log through <c>IOCTL_STORAGE_QUERY_PROPERTY</c>, and the SMART table for other drives. The
/// buffers are built and read by <see cref="DriveHealthRules"/>; this class only asks Windows.
/// </summary>
[SupportedOSPlatform("windows")]
public static class DriveHealthProbe
{
    private const string WmiNamespace = @"root\wmi";

    /// <summary>Every physical drive, in Windows' disk order.</summary>
    /// <param name="logger">Where failed reads are noted.</param>
    /// <param name="moduleId">The module the log entries are filed under.</param>
    /// <param name="onProgress">Told which drive is being read, with a percentage.</param>
    /// <param name="cancellationToken">Checked between drives.</param>
    public static IReadOnlyList<PhysicalDriveFacts> Read(ActionLogger logger, string moduleId,
        Action<string, double> onProgress, CancellationToken cancellationToken)
    {
        onProgress("Listing the drives", 5);
        var disks = CimQuery.Query(
                "SELECT DeviceId, FriendlyName, Model, FirmwareVersion, BusType, MediaType, Size, HealthStatus, OperationalStatus FROM MSFT_PhysicalDisk",
                logger, moduleId, InventoryProbe.StorageNamespace)
            .Where(d => d.GetString("DeviceId") is not null)
            .OrderBy(d => int.TryParse(d.GetString("DeviceId"), out int n) ? n : int.MaxValue)
            .ToList();
        var counters = ReliabilityRows(logger, moduleId);
        var smart = SmartByDisk(logger, moduleId);

        var drives = new List<PhysicalDriveFacts>();
        for (int i = 0; i < disks.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var disk = disks[i];
            string id = disk.GetString("DeviceId")!;
            string name = disk.GetString("FriendlyName") ?? "Disk " + id;
            onProgress($"Reading {name}", 10 + 85.0 * i / disks.Count);

            int? bus = disk.GetInt32("BusType");
            counters.TryGetValue(id, out var c);
            smart.TryGetValue(id, out var s);

            NvmeHealth? nvme = null;
            string? nvmeProblem = null;
            if (bus == 17 && int.TryParse(id, out int number))
            {
                (nvme, nvmeProblem) = ReadNvme(number);
                if (nvmeProblem is not null)
                {
                    logger.Debug($"NVMe health log of disk {id}: {nvmeProblem}", moduleId);
                }
            }

            drives.Add(new PhysicalDriveFacts
            {
                DeviceId = id,
                Name = name,
                Model = disk.GetString("Model")?.Trim(),
                Firmware = disk.GetString("FirmwareVersion")?.Trim(),
                BusType = bus,
                MediaType = disk.GetInt32("MediaType"),
                SizeBytes = disk.GetInt64("Size"),
                HealthStatus = disk.GetInt32("HealthStatus"),
                OperationalStatus = Numbers(disk, "OperationalStatus"),
                Counters = c is null ? null! : new ReliabilityCounters(
                    c.GetInt32("Temperature"), c.GetInt32("TemperatureMax"), c.GetInt32("Wear"), c.GetInt64("PowerOnHours"),
                    c.GetInt64("ReadErrorsCorrected"), c.GetInt64("ReadErrorsUncorrected"),
                    c.GetInt64("WriteErrorsCorrected"), c.GetInt64("WriteErrorsUncorrected"),
                    c.GetInt64("StartStopCycleCount"), c.GetInt64("StartStopCycleCountMax"), c.GetInt64("LoadUnloadCycleCount")),
                Nvme = nvme,
                NvmeUnavailable = nvmeProblem,
                Smart = s?.Attributes ?? [],
                SmartPredictsFailure = s?.PredictsFailure,
            });
        }

        onProgress("Done reading the drives", 100);
        return drives;
    }

    /// <summary>Windows' reliability counters (<c>MSFT_StorageReliabilityCounter</c>) by the disk's device id.</summary>
    internal static Dictionary<string, ManagementBaseObject> ReliabilityRows(ActionLogger logger, string moduleId)
    {
        var rows = new Dictionary<string, ManagementBaseObject>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in CimQuery.Query("SELECT * FROM MSFT_StorageReliabilityCounter", logger, moduleId, InventoryProbe.StorageNamespace))
        {
            if (row.GetString("DeviceId") is { } id)
            {
                rows.TryAdd(id, row);
            }
        }

        return rows;
    }

    private sealed record SmartReading(IReadOnlyList<SmartAttribute> Attributes, bool? PredictsFailure);

    /// <summary>
    /// The SMART table, thresholds and failure prediction the storage driver publishes in WMI, by disk number.
    /// The driver names each by the disk's PnP id with an instance suffix, which is how they are matched.
    /// </summary>
    private static Dictionary<string, SmartReading> SmartByDisk(ActionLogger logger, string moduleId)
    {
        var result = new Dictionary<string, SmartReading>(StringComparer.OrdinalIgnoreCase);
        var data = CimQuery.TryQuery("SELECT InstanceName, VendorSpecific FROM MSStorageDriver_FailurePredictData", logger, moduleId, WmiNamespace);
        var status = CimQuery.TryQuery("SELECT InstanceName, PredictFailure FROM MSStorageDriver_FailurePredictStatus", logger, moduleId, WmiNamespace);
        if (data is null && status is null)
        {
            return result;
        }

        var thresholds = CimQuery.Query("SELECT InstanceName, VendorSpecific FROM MSStorageDriver_FailurePredictThresholds", logger, moduleId, WmiNamespace);
        foreach (var disk in CimQuery.Query("SELECT Index, PNPDeviceID FROM Win32_DiskDrive", logger, moduleId))
        {
            if (disk.GetInt32("Index") is not { } index || disk.GetString("PNPDeviceID") is not { Length: > 0 } pnp)
            {
                continue;
            }

            bool Mine(ManagementBaseObject row) => row.GetString("InstanceName")?.StartsWith(pnp, StringComparison.OrdinalIgnoreCase) == true;
            byte[]? table = (data ?? []).Where(Mine).Select(r => Bytes(r, "VendorSpecific")).FirstOrDefault(b => b is not null);
            byte[]? limits = thresholds.Where(Mine).Select(r => Bytes(r, "VendorSpecific")).FirstOrDefault(b => b is not null);
            bool? predicts = (status ?? []).Where(Mine).Select(r => r.GetBool("PredictFailure")).FirstOrDefault(p => p is not null);
            if (table is not null || predicts is not null)
            {
                result[index.ToString(System.Globalization.CultureInfo.InvariantCulture)] =
                    new SmartReading(DriveHealthRules.ParseSmart(table, limits), predicts);
            }
        }

        return result;
    }

    /// <summary>The NVMe health log of <c>\\.\PhysicalDriveN</c>, or why it could not be had.</summary>
    private static (NvmeHealth? Health, string? Problem) ReadNvme(int diskNumber)
    {
        using SafeFileHandle handle = CreateFile($@"\\.\PhysicalDrive{diskNumber}", GenericRead | GenericWrite,
            FileShareRead | FileShareWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
        if (handle.IsInvalid)
        {
            return (null, $"the drive could not be opened (error {Marshal.GetLastPInvokeError()})");
        }

        byte[] buffer = DriveHealthRules.BuildNvmeHealthQuery();
        if (!DeviceIoControl(handle, IoctlStorageQueryProperty, buffer, buffer.Length, buffer, buffer.Length, out int returned, IntPtr.Zero))
        {
            return (null, $"the drive did not answer the health query (error {Marshal.GetLastPInvokeError()})");
        }

        return DriveHealthRules.ParseNvmeAnswer(buffer, returned) is { } health
            ? (health, null)
            : (null, "the drive's answer did not hold a health log");
    }

    private static IReadOnlyList<int> Numbers(ManagementBaseObject row, string name)
    {
        try
        {
            return row[name] is Array values ? [.. values.Cast<object>().Select(v => Convert.ToInt32(v, System.Globalization.CultureInfo.InvariantCulture))] : [];
        }
        catch (ManagementException)
        {
            return [];
        }
    }

    private static byte[]? Bytes(ManagementBaseObject row, string name)
    {
        try
        {
            return row[name] as byte[];
        }
        catch (ManagementException)
        {
            return null;
        }
    }

    private const uint GenericRead = 0x80000000, GenericWrite = 0x40000000;
    private const uint FileShareRead = 1, FileShareWrite = 2, OpenExisting = 3;
    private const uint IoctlStorageQueryProperty = 0x002D1400;

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string fileName, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint code, byte[] input, int inputSize, byte[] output, int outputSize,
        out int returned, IntPtr overlapped);
}
