using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.ServiceProcess;
using LanviVan.Core.Diagnostics;
using LanviVan.Core.Logging;
using LanviVan.Core.Modules;
using LanviVan.Core.Platform;
using LanviVan.Core.Technician;

namespace LanviVan.Core.Hardware;

/// <summary>
/// Reads memory, devices, screens, printers, drives and batteries off this PC, for the memory and devices page,
/// the inventory and the battery report. Every reading is null or empty when Windows did not give it, never a
/// guess; the judgements are made by <see cref="MemoryDevicesAdvisor"/>, <see cref="MemorySpeed"/> and
/// <see cref="DeviceRules"/>.
/// </summary>
[SupportedOSPlatform("windows")]
public static class HardwareProbe
{
    private const string WmiNamespace = @"root\wmi";

    /// <summary>Windows PowerShell, where the memory agent's cmdlets live.</summary>
    public static string PowerShellPath => StartMenuRepairModule.PowerShell;

    /// <summary>The PnP utility, for turning devices on and off and looking for hardware changes.</summary>
    public static string PnpUtilPath => DriverBackupModule.PnpUtilPath;

    /// <summary><c>pnputil /scan-devices</c> and <c>/enable-device</c> came with Windows 10 version 2004 (build 19041).</summary>
    public static bool CanRescan => Environment.OSVersion.Version.Build >= 19041 && File.Exists(PnpUtilPath);

    // ---- Memory -------------------------------------------------------------------------------

    /// <summary>Everything about memory except compression, which <see cref="ReadCompressionAsync"/> reads.</summary>
    public static MemoryFacts ReadMemory(ActionLogger logger, string moduleId, CancellationToken cancellationToken)
    {
        var dimms = CimQuery.Query(
                "SELECT BankLabel, DeviceLocator, Capacity, Speed, ConfiguredClockSpeed, SMBIOSMemoryType, PartNumber, Manufacturer FROM Win32_PhysicalMemory",
                logger, moduleId)
            .Select(m => new DimmInfo(
                m.GetString("BankLabel"), m.GetString("DeviceLocator"),
                m.GetInt64("Capacity"), m.GetInt32("Speed"),
                m.GetInt32("ConfiguredClockSpeed"), m.GetInt32("SMBIOSMemoryType"),
                m.GetString("PartNumber")?.Trim(), m.GetString("Manufacturer")?.Trim()))
            .ToList();

        // A board can report several memory arrays; the slots are their sum.
        var arrays = CimQuery.TryQuery("SELECT MemoryDevices FROM Win32_PhysicalMemoryArray", logger, moduleId);
        int? slots = arrays is { Count: > 0 } ? arrays.Sum(a => a.GetInt32("MemoryDevices") ?? 0) is > 0 and var n ? n : null : null;

        var system = CimQuery.QueryFirst("SELECT Manufacturer, Model, TotalPhysicalMemory, AutomaticManagedPagefile FROM Win32_ComputerSystem", logger, moduleId);
        string? processor = CimQuery.QueryFirst("SELECT Name FROM Win32_Processor", logger, moduleId)?.GetString("Name")?.Trim();
        cancellationToken.ThrowIfCancellationRequested();

        long installed = dimms.Sum(d => d.CapacityBytes ?? 0);
        var (commit, limit) = Commit();
        var since = TimeSpan.FromDays(30);

        return new MemoryFacts
        {
            Dimms = dimms,
            Slots = slots,
            ProcessorName = processor,
            IsVirtualMachine = DeviceRules.IsVirtualMachine(system?.GetString("Manufacturer"), system?.GetString("Model")),
            InstalledBytes = installed > 0 ? installed : null,
            UsableBytes = system?.GetInt64("TotalPhysicalMemory"),
            LastMemoryTest = LastMemoryTest(logger, moduleId),
            HardwareErrorEvents = CountEvents("Microsoft-Windows-WHEA-Logger", [47, 19], since, logger, moduleId),
            CommitBytes = commit,
            CommitLimitBytes = limit,
            LowMemoryEvents = CountEvents("Microsoft-Windows-Resource-Exhaustion-Detector", [2004], since, logger, moduleId),
            TopPrograms = TopPrograms(),
            PageFile = ReadPageFile(system?.GetBool("AutomaticManagedPagefile"), logger, moduleId),
            SysMainDisabled = SysMainDisabled(),
        };
    }

    /// <summary>Whether memory compression is on, from the memory agent; null when it could not be asked.</summary>
    public static async Task<bool?> ReadCompressionAsync(ActionLogger logger, string moduleId, CancellationToken cancellationToken)
    {
        var result = await ProcessRunner.RunAsync(PowerShellPath,
            "-NoProfile -NonInteractive -Command \"(Get-MMAgent).MemoryCompression\"",
            logger, moduleId, TimeSpan.FromMinutes(1), cancellationToken).ConfigureAwait(false);
        if (!result.Succeeded)
        {
            return null;
        }

        return result.StandardOutput.Trim() switch
        {
            var text when text.Equals("True", StringComparison.OrdinalIgnoreCase) => true,
            var text when text.Equals("False", StringComparison.OrdinalIgnoreCase) => false,
            _ => null,
        };
    }

    /// <summary>Free space on the Windows drive, or null when it could not be read.</summary>
    public static long? SystemDriveFree(ActionLogger logger, string moduleId)
    {
        try
        {
            return new DriveInfo(SystemRoot).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            logger.Debug("Could not read the Windows drive's free space: " + ex.Message, moduleId);
            return null;
        }
    }

    // ---- Devices ------------------------------------------------------------------------------

    /// <summary>Devices with a problem, screens, printers, drives and batteries, in one pass.</summary>
    public static DeviceFacts ReadDevices(ActionLogger logger, string moduleId, CancellationToken cancellationToken)
    {
        var (problems, readable) = ReadProblemDevices(logger, moduleId);
        cancellationToken.ThrowIfCancellationRequested();

        IReadOnlyList<DisplayInfo> displays = [];
        string? displaysProblem = null;
        try
        {
            displays = ReadDisplays();
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or ExternalException)
        {
            displaysProblem = "Windows did not say which screens are attached: " + ex.Message;
        }

        var printers = CimQuery.Query("SELECT Name, WorkOffline FROM Win32_Printer", logger, moduleId)
            .Where(p => p.GetString("Name") is not null)
            .Select(p => new PrinterInfo(p.GetString("Name")!, p.GetBool("WorkOffline") == true))
            .ToList();
        cancellationToken.ThrowIfCancellationRequested();

        var drives = ReadDrives(logger, moduleId);
        var batteries = ReadBatteries(logger, moduleId);

        return new DeviceFacts
        {
            DevicesReadable = readable,
            Problems = problems,
            CanRescan = CanRescan,
            Displays = displays,
            DisplaysUnavailableReason = displaysProblem,
            Printers = printers,
            Drives = drives,
            HasBattery = batteries.Count > 0 || PowerSource.HasBattery(),
            Batteries = batteries,
        };
    }

    /// <summary>Every device Device Manager shows with a problem code, and whether the list could be read at all.</summary>
    public static (IReadOnlyList<PnpProblem> Problems, bool Readable) ReadProblemDevices(ActionLogger logger, string moduleId)
    {
        var rows = CimQuery.TryQuery(
            "SELECT Name, DeviceID, PNPClass, Manufacturer, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0",
            logger, moduleId, timeout: TimeSpan.FromSeconds(60));
        if (rows is null)
        {
            return ([], false);
        }

        return ([.. rows.Select(r => new PnpProblem(
            r.GetString("Name") ?? "",
            r.GetString("DeviceID") ?? "",
            r.GetString("PNPClass") ?? "",
            r.GetString("Manufacturer") ?? "",
            r.GetInt32("ConfigManagerErrorCode") ?? 0))], true);
    }

    /// <summary>Each physical drive's wear, temperature and uncorrected errors from Windows' reliability counters.</summary>
    public static IReadOnlyList<DriveWear> ReadDrives(ActionLogger logger, string moduleId)
    {
        var counters = DriveHealthProbe.ReliabilityRows(logger, moduleId);
        return [.. CimQuery.Query("SELECT DeviceId, FriendlyName FROM MSFT_PhysicalDisk", logger, moduleId, InventoryProbe.StorageNamespace)
            .Where(d => d.GetString("DeviceId") is not null)
            .Select(d =>
            {
                string id = d.GetString("DeviceId")!;
                counters.TryGetValue(id, out var c);
                return new DriveWear(d.GetString("FriendlyName") ?? "Disk " + id, id,
                    c?.GetInt32("Wear"), c?.GetInt32("Temperature") is > 0 and var t ? t : null,
                    c?.GetInt64("ReadErrorsUncorrected"), c?.GetInt64("WriteErrorsUncorrected"));
            })];
    }

    /// <summary>Each battery's design and full-charge capacity and cycle count, keyed by its WMI instance name.</summary>
    public static IReadOnlyList<BatteryWear> ReadBatteries(ActionLogger logger, string moduleId)
    {
        var full = ByInstance("SELECT InstanceName, FullChargedCapacity FROM BatteryFullChargedCapacity", logger, moduleId);
        var cycles = ByInstance("SELECT InstanceName, CycleCount FROM BatteryCycleCount", logger, moduleId);
        return [.. CimQuery.Query("SELECT InstanceName, DesignedCapacity FROM BatteryStaticData", logger, moduleId, WmiNamespace)
            .Where(b => b.GetString("InstanceName") is not null)
            .Select(b =>
            {
                string name = b.GetString("InstanceName")!;
                return new BatteryWear(name,
                    b.GetInt64("DesignedCapacity") is > 0 and var design ? design : null,
                    full.TryGetValue(name, out var f) && f.GetInt64("FullChargedCapacity") is > 0 and var charge ? charge : null,
                    cycles.TryGetValue(name, out var c) ? c.GetInt32("CycleCount") : null);
            })];
    }

    private static Dictionary<string, ManagementBaseObject> ByInstance(string wql, ActionLogger logger, string moduleId)
    {
        var rows = new Dictionary<string, ManagementBaseObject>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in CimQuery.Query(wql, logger, moduleId, WmiNamespace))
        {
            if (row.GetString("InstanceName") is { } name)
            {
                rows.TryAdd(name, row);
            }
        }

        return rows;
    }

    // ---- Memory details -----------------------------------------------------------------------

    private static string SystemRoot => Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? @"C:\";

    /// <summary>The commit charge and its limit, from <c>GetPerformanceInfo</c> (counted in pages).</summary>
    private static (long? Commit, long? Limit) Commit()
    {
        var info = new PerformanceInformation { Size = (uint)Marshal.SizeOf<PerformanceInformation>() };
        if (!GetPerformanceInfo(ref info, info.Size))
        {
            return (null, null);
        }

        long page = (long)info.PageSize;
        return ((long)info.CommitTotal * page, (long)info.CommitLimit * page);
    }

    /// <summary>Programs by memory they hold for themselves, with every copy of a program added together.</summary>
    private static IReadOnlyList<ProcessMemory> TopPrograms()
    {
        var totals = new Dictionary<string, (int Count, long Bytes)>(StringComparer.OrdinalIgnoreCase);
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    var (count, bytes) = totals.GetValueOrDefault(process.ProcessName);
                    totals[process.ProcessName] = (count + 1, bytes + process.PrivateMemorySize64);
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    // The process ended while being read, or is protected; it is left out.
                }
            }
        }

        return [.. totals.OrderByDescending(t => t.Value.Bytes).Take(10)
            .Select(t => new ProcessMemory(t.Key, t.Value.Count, t.Value.Bytes))];
    }

    private static PageFileFacts? ReadPageFile(bool? automatic, ActionLogger logger, string moduleId)
    {
        var settings = CimQuery.TryQuery("SELECT Name, InitialSize, MaximumSize FROM Win32_PageFileSetting", logger, moduleId);
        var usage = CimQuery.TryQuery("SELECT Name, AllocatedBaseSize FROM Win32_PageFileUsage", logger, moduleId);
        if (settings is null && usage is null && automatic is null)
        {
            return null;
        }

        return new PageFileFacts(
            automatic,
            [.. (settings ?? []).Select(s => new PageFileSettingInfo(s.GetString("Name") ?? "", s.GetInt32("InitialSize") ?? 0, s.GetInt32("MaximumSize") ?? 0))],
            [.. (usage ?? []).Select(u => new PageFileInUse(u.GetString("Name") ?? "", u.GetInt32("AllocatedBaseSize") ?? 0))],
            SystemDriveFree(logger, moduleId));
    }

    private static bool SysMainDisabled()
    {
        try
        {
            using var service = new ServiceController("SysMain");
            return service.StartType == ServiceStartMode.Disabled;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    /// <summary>The latest Windows Memory Diagnostic result: events 1101/1201 found nothing, 1102/1202 found errors.</summary>
    private static MemoryTestResult? LastMemoryTest(ActionLogger logger, string moduleId)
    {
        var latest = EventLogScan.Read("System",
            "Provider[@Name='Microsoft-Windows-MemoryDiagnostics-Results'] and (EventID=1101 or EventID=1102 or EventID=1201 or EventID=1202)",
            DateTime.MinValue, logger, moduleId, maxDetailed: 0, maxTotal: 1)?.Events.FirstOrDefault();
        return latest is null ? null : new MemoryTestResult(latest.TimeUtc.ToLocalTime(), latest.EventId is 1102 or 1202);
    }

    /// <summary>How many of a provider's events the System log holds from the last <paramref name="within"/>; null when unreadable.</summary>
    private static int? CountEvents(string provider, int[] ids, TimeSpan within, ActionLogger logger, string moduleId)
    {
        string idFilter = string.Join(" or ", ids.Select(id => "EventID=" + id.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        return EventLogScan.Read("System", $"Provider[@Name='{provider}'] and ({idFilter})", DateTime.UtcNow - within,
            logger, moduleId, maxDetailed: 0)?.Events.Count;
    }

    // ---- Screens ------------------------------------------------------------------------------

    /// <summary>Every screen on the desktop: its current mode, and the best refresh rate it offers at that resolution.</summary>
    private static IReadOnlyList<DisplayInfo> ReadDisplays()
    {
        var displays = new List<DisplayInfo>();
        var adapter = new DisplayDevice { Size = Marshal.SizeOf<DisplayDevice>() };
        for (uint i = 0; EnumDisplayDevices(null, i, ref adapter, 0); i++, adapter.Size = Marshal.SizeOf<DisplayDevice>())
        {
            if ((adapter.StateFlags & AttachedToDesktop) == 0)
            {
                continue;
            }

            var current = new DevMode { Size = (short)Marshal.SizeOf<DevMode>() };
            if (!EnumDisplaySettings(adapter.DeviceName, EnumCurrentSettings, ref current))
            {
                continue;
            }

            var modes = new List<(int, int, int)>();
            var mode = new DevMode { Size = (short)Marshal.SizeOf<DevMode>() };
            for (int m = 0; EnumDisplaySettings(adapter.DeviceName, m, ref mode); m++)
            {
                modes.Add((mode.PelsWidth, mode.PelsHeight, mode.DisplayFrequency));
            }

            // The screen's own name comes from the monitor under the adapter output.
            var monitor = new DisplayDevice { Size = Marshal.SizeOf<DisplayDevice>() };
            string name = EnumDisplayDevices(adapter.DeviceName, 0, ref monitor, 0) && !string.IsNullOrWhiteSpace(monitor.DeviceString)
                ? monitor.DeviceString
                : adapter.DeviceString;

            displays.Add(new DisplayInfo(name, current.PelsWidth, current.PelsHeight, current.DisplayFrequency,
                DeviceRules.MaxRefreshAtResolution(modes, current.PelsWidth, current.PelsHeight)));
        }

        return displays;
    }

    private const int AttachedToDesktop = 0x1;
    private const int EnumCurrentSettings = -1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DisplayDevice
    {
        public int Size;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public short SpecVersion;
        public short DriverVersion;
        public short Size;
        public short DriverExtra;
        public int Fields;
        public int PositionX;
        public int PositionY;
        public int DisplayOrientation;
        public int DisplayFixedOutput;
        public short Color;
        public short Duplex;
        public short YResolution;
        public short TTOption;
        public short Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
        public short LogPixels;
        public int BitsPerPel;
        public int PelsWidth;
        public int PelsHeight;
        public int DisplayFlags;
        public int DisplayFrequency;
        public int IcmMethod;
        public int IcmIntent;
        public int MediaType;
        public int DitherType;
        public int Reserved1;
        public int Reserved2;
        public int PanningWidth;
        public int PanningHeight;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PerformanceInformation
    {
        public uint Size;
        public UIntPtr CommitTotal;
        public UIntPtr CommitLimit;
        public UIntPtr CommitPeak;
        public UIntPtr PhysicalTotal;
        public UIntPtr PhysicalAvailable;
        public UIntPtr SystemCache;
        public UIntPtr KernelTotal;
        public UIntPtr KernelPaged;
        public UIntPtr KernelNonpaged;
        public UIntPtr PageSize;
        public uint HandleCount;
        public uint ProcessCount;
        public uint ThreadCount;
    }

    [DllImport("user32.dll", EntryPoint = "EnumDisplayDevicesW", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool EnumDisplayDevices(string? device, uint index, ref DisplayDevice displayDevice, uint flags);

    [DllImport("user32.dll", EntryPoint = "EnumDisplaySettingsW", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool EnumDisplaySettings(string deviceName, int modeNumber, ref DevMode devMode);

    [DllImport("psapi.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetPerformanceInfo(ref PerformanceInformation information, uint size);
}
