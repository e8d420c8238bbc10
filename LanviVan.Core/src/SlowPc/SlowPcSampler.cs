using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using LanviVan.Core.DriveOptimize;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;

namespace LanviVan.Core.SlowPc;

/// <summary>
/// Watches the PC once a second through the Performance Data Helper counters and the power
/// manager's processor clocks, and reads the standing facts the rules need. Every figure Windows
/// will not give stays null, so the advisor can say "not measured" rather than "zero".
/// </summary>
[SupportedOSPlatform("windows")]
internal static class SlowPcSampler
{
    private const string ModuleId = "slow-pc-check";

    private const string CpuUtility = @"\Processor Information(_Total)\% Processor Utility";
    private const string CpuTime = @"\Processor(_Total)\% Processor Time";
    private const string CpuPerformance = @"\Processor Information(_Total)\% Processor Performance";
    private const string DiskIdle = @"\PhysicalDisk(*)\% Idle Time";
    private const string DiskLatency = @"\PhysicalDisk(*)\Avg. Disk sec/Transfer";
    private const string DiskQueue = @"\PhysicalDisk(*)\Current Disk Queue Length";
    private const string Available = @"\Memory\Available MBytes";
    private const string PagesInput = @"\Memory\Pages Input/sec";
    private const string Committed = @"\Memory\% Committed Bytes In Use";
    private const string GpuEngine = @"\GPU Engine(*)\Utilization Percentage";
    private const string PassiveLimit = @"\Thermal Zone Information(*)\% Passive Limit";
    private const string ProcessCpu = @"\Process(*)\% Processor Time";
    private const string ProcessIoData = @"\Process(*)\IO Data Bytes/sec";
    private const string ProcessIoOther = @"\Process(*)\IO Other Bytes/sec";

    /// <summary>How many of each second's busiest programs are kept before they are folded together.</summary>
    private const int BusiestPerSample = 10;

    /// <summary>How many programs the run reports, heaviest first.</summary>
    private const int ProcessesKept = 20;

    /// <summary>
    /// Samples once a second for <paramref name="seconds"/> seconds. Cancelling ends the watch
    /// early and the run is returned marked as stopped, so the part that ran is still judged.
    /// </summary>
    public static async Task<SlowPcRun> WatchAsync(int seconds, string systemDrive, Action<int> secondDone,
        CancellationToken cancellationToken)
    {
        using var query = PdhQuery.Open();
        if (query is null)
            return new SlowPcRun { RequestedSeconds = seconds, NotAdded = ["Performance Data Helper (pdh.dll) could not be opened"] };

        // % Processor Utility is what Task Manager shows since Windows 8; the older counter is the
        // fallback where it is missing.
        var cpuPath = query.Add(CpuUtility) ? CpuUtility : query.Add(CpuTime) ? CpuTime : null;
        foreach (var path in new[] { CpuPerformance, DiskIdle, DiskLatency, DiskQueue, Available, PagesInput, Committed,
                     GpuEngine, PassiveLimit, ProcessCpu, ProcessIoData, ProcessIoOther })
            query.Add(path);

        // Rate counters need one collect before the first reading means anything.
        query.Collect();
        var samples = new List<SlowPcSample>();
        var busy = new Dictionary<string, (double Cpu, double Io)>(StringComparer.OrdinalIgnoreCase);
        string? diskInstance = null;
        var stopped = false;

        for (var i = 0; i < seconds; i++)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                stopped = true;
                break;
            }
            if (!query.Collect()) continue;

            diskInstance ??= DiskInstanceFor(query.Values(DiskIdle).Select(v => v.Name), systemDrive);
            var (mhzLimit, maxMhz) = ProcessorClocks();
            samples.Add(new SlowPcSample
            {
                CpuUtility = cpuPath is null ? null : query.Value(cpuPath),
                CpuPerformance = query.Value(CpuPerformance, PdhQuery.FmtDouble | PdhQuery.FmtNoCap100),
                DiskIdle = Pick(query.Values(DiskIdle), diskInstance),
                DiskLatencyMs = Pick(query.Values(DiskLatency), diskInstance) is { } latency ? latency * 1000 : null,
                DiskQueue = Pick(query.Values(DiskQueue), diskInstance),
                AvailableMb = query.Value(Available),
                PagesInputPerSec = query.Value(PagesInput),
                CommitPercent = query.Value(Committed),
                GpuBusiest = BusiestEngine(query.Values(GpuEngine)),
                PassiveLimit = query.Values(PassiveLimit) is { Count: > 0 } zones ? zones.Min(z => z.Value) : null,
                MhzLimit = mhzLimit,
                MaxMhz = maxMhz
            });
            Fold(busy, query.Values(ProcessCpu, PdhQuery.FmtDouble | PdhQuery.FmtNoCap100),
                query.Values(ProcessIoData), query.Values(ProcessIoOther));
            secondDone(samples.Count);
        }

        var counted = Math.Max(1, samples.Count);
        return new SlowPcRun
        {
            Samples = samples,
            RequestedSeconds = seconds,
            Stopped = stopped,
            Processes = busy
                .Select(p => new ProcessActivity(p.Key, p.Value.Cpu / counted, p.Value.Io / counted))
                .OrderByDescending(p => p.CpuPercent)
                .ThenByDescending(p => p.IoBytesPerSec)
                .Take(ProcessesKept)
                .ToList(),
            NotAdded = query.NotAdded.Where(p => p != CpuUtility || cpuPath is null).ToList(),
            DiskInstance = diskInstance ?? "_Total"
        };
    }

    /// <summary>
    /// The PhysicalDisk instance holding the system drive ("0 C:"), or _Total where Windows does
    /// not name the drive letters.
    /// </summary>
    internal static string? DiskInstanceFor(IEnumerable<string> instances, string systemDrive)
    {
        var names = instances.ToList();
        if (names.Count == 0) return null;
        var drive = systemDrive.TrimEnd('\\');
        return names.FirstOrDefault(n => n.Split(' ').Any(part => part.Equals(drive, StringComparison.OrdinalIgnoreCase)))
               ?? (names.Contains("_Total", StringComparer.OrdinalIgnoreCase) ? "_Total" : null);
    }

    private static double? Pick(IReadOnlyList<(string Name, double Value)> values, string? instance)
    {
        if (instance is null) return null;
        foreach (var (name, value) in values)
            if (name.Equals(instance, StringComparison.OrdinalIgnoreCase)) return value;
        return null;
    }

    /// <summary>
    /// The busiest graphics engine: each engine's use summed across the programs using it, as
    /// Task Manager does. Instance names carry the program first and the engine after "luid_".
    /// </summary>
    internal static double? BusiestEngine(IReadOnlyList<(string Name, double Value)> values)
    {
        if (values.Count == 0) return null;
        return values
            .GroupBy(v => v.Name.IndexOf("luid_", StringComparison.OrdinalIgnoreCase) is var at and >= 0 ? v.Name[at..] : v.Name,
                StringComparer.OrdinalIgnoreCase)
            .Max(g => Math.Min(100, g.Sum(v => v.Value)));
    }

    /// <summary>
    /// Adds one second's busiest programs to the running totals. Instances of one program
    /// ("chrome", "chrome#1") are one name, written with ".exe" the way Windows names the file.
    /// </summary>
    internal static void Fold(Dictionary<string, (double Cpu, double Io)> totals,
        IReadOnlyList<(string Name, double Value)> cpu, IReadOnlyList<(string Name, double Value)> ioData,
        IReadOnlyList<(string Name, double Value)> ioOther)
    {
        var second = new Dictionary<string, (double Cpu, double Io)>(StringComparer.OrdinalIgnoreCase);
        void Add(IReadOnlyList<(string Name, double Value)> values, bool isCpu)
        {
            foreach (var (instance, value) in values)
            {
                var hash = instance.IndexOf('#');
                var name = hash >= 0 ? instance[..hash] : instance;
                if (name.Length == 0 || name.Equals("_Total", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("Idle", StringComparison.OrdinalIgnoreCase)) continue;
                var key = name + ".exe";
                var now = second.GetValueOrDefault(key);
                second[key] = isCpu ? (now.Cpu + value, now.Io) : (now.Cpu, now.Io + value);
            }
        }
        Add(cpu, isCpu: true);
        Add(ioData, isCpu: false);
        Add(ioOther, isCpu: false);

        var kept = second.OrderByDescending(p => p.Value.Cpu).Take(BusiestPerSample)
            .Concat(second.OrderByDescending(p => p.Value.Io).Take(BusiestPerSample))
            .DistinctBy(p => p.Key, StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in kept)
        {
            var total = totals.GetValueOrDefault(name);
            totals[name] = (total.Cpu + value.Cpu, total.Io + value.Io);
        }
    }

    // ---- Processor clocks -----------------------------------------------------------------------

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessorPowerInformation
    {
        public uint Number;
        public uint MaxMhz;
        public uint CurrentMhz;
        public uint MhzLimit;
        public uint MaxIdleState;
        public uint CurrentIdleState;
    }

    /// <summary>POWER_INFORMATION_LEVEL ProcessorInformation.</summary>
    private const int ProcessorInformation = 11;

    [DllImport("powrprof.dll")]
    private static extern uint CallNtPowerInformation(int informationLevel, nint inputBuffer, uint inputLength,
        [Out] ProcessorPowerInformation[] outputBuffer, uint outputLength);

    /// <summary>The lowest clock limit across the processors and the highest rated clock, or nulls.</summary>
    private static (uint? MhzLimit, uint? MaxMhz) ProcessorClocks()
    {
        try
        {
            var count = Environment.ProcessorCount;
            var buffer = new ProcessorPowerInformation[count];
            var size = (uint)(Marshal.SizeOf<ProcessorPowerInformation>() * count);
            if (CallNtPowerInformation(ProcessorInformation, 0, 0, buffer, size) != 0) return (null, null);
            var limit = buffer.Where(p => p.MhzLimit > 0).Select(p => p.MhzLimit).DefaultIfEmpty().Min();
            var max = buffer.Max(p => p.MaxMhz);
            return (limit == 0 ? null : limit, max == 0 ? null : max);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return (null, null);
        }
    }

    // ---- Standing facts -------------------------------------------------------------------------

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

    /// <summary>Memory, the system drive, its kind and free space, and whether a restart is waiting.</summary>
    public static SlowPcFacts ReadFacts(ActionLogger logger)
    {
        var drive = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").TrimEnd('\\');
        long? memory = null;
        var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        if (GlobalMemoryStatusEx(ref status) && status.TotalPhys > 0) memory = (long)status.TotalPhys;

        long? free = null;
        FreeSpaceLevel? level = null;
        try
        {
            var info = new DriveInfo(drive);
            if (info.IsReady)
            {
                free = info.AvailableFreeSpace;
                level = DiskSpace.Classify(info.AvailableFreeSpace, info.TotalSize, isSystemDrive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            logger.Debug("Could not read the free space on " + drive + ": " + ex.Message, ModuleId);
        }

        return new SlowPcFacts
        {
            MemoryBytes = memory,
            SystemDrive = drive,
            SystemDiskIsHdd = SystemDiskIsHdd(drive, logger),
            RestartPending = ServicingState.Read().RestartPending,
            SystemFreeBytes = free,
            SystemFreeLevel = level
        };
    }

    /// <summary>
    /// Whether the disks under the drive are hard disks, by the drive optimiser's own storage
    /// reading and rules. Mixed, virtual or unreported media, or no answer, leaves the hard-disk
    /// rule off.
    /// </summary>
    private static bool? SystemDiskIsHdd(string drive, ActionLogger logger)
    {
        var letter = char.ToUpperInvariant(drive.FirstOrDefault());
        var reading = new WindowsDriveOptimizeSystem().ReadStorage(logger, ModuleId);
        var kind = reading is null ? DriveKind.Unknown
            : DriveOptimizeRules.Map(reading).FirstOrDefault(v => v.Letter == letter)?.Kind ?? DriveKind.Unknown;
        return kind switch
        {
            DriveKind.Hdd => true,
            DriveKind.Ssd => false,
            _ => null
        };
    }
}
