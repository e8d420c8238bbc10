using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;
using LanviVan.Core.Technician;
using Microsoft.Win32;

namespace LanviVan.Core.Power;

/// <summary>
/// The real machine under the power page: the power plans through powrprof (the calls the Control Panel makes),
/// Fast Startup and hibernation from the registry and <c>GetPwrCapabilities</c>, the boot history from the System
/// log, and <c>powercfg</c> for the hibernation file and plan backups. The decisions are all in <see cref="PowerRules"/>.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsPowerPlatform : IPowerPlatform
{
    private const string PolicyKey = @"SOFTWARE\Policies\Microsoft\Power\PowerSettings";
    private const string FastStartupPolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\System";
    private const string SessionPowerKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\Power";

    /// <summary>Where the first sighting of the current pending restart is kept between runs.</summary>
    private static string RestartMarker => LogPaths.ForThisPc("restart-pending-since.txt");

    /// <summary>
    /// Whether Fast Startup can actually be used: the hardware can hibernate, Fast Startup is on offer and
    /// hibernation is turned on. Null when the capabilities could not be read.
    /// </summary>
    public static bool? FastStartupUsable() => Capabilities() is { } caps ? caps.FastStartupAvailable : null;

    /// <inheritdoc />
    public PowerFacts Read(ModuleContext context, string moduleId, CancellationToken cancellationToken)
    {
        ActionLogger logger = context.Logger;
        Guid? active = ActiveScheme();
        int? ac = null, dc = null;
        if (active is { } scheme)
        {
            if (ReadProcessorMaxAc(scheme, out int acValue) == 0) ac = acValue;
            if (ReadProcessorMax(scheme, ac: false, out int dcValue) == 0) dc = dcValue;
        }

        cancellationToken.ThrowIfCancellationRequested();
        var caps = Capabilities();
        string systemRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? @"C:\";
        long? hiberBytes = HiberFileBytes(systemRoot);
        long? memoryBytes = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes is > 0 and var total ? total : null;
        RestartState restart = ServicingState.Read();
        (IReadOnlyList<KernelBoot> boots, string? bootsProblem) = ReadBoots(logger, moduleId);
        cancellationToken.ThrowIfCancellationRequested();

        long? free = null, size = null;
        try
        {
            var drive = new DriveInfo(systemRoot);
            free = drive.AvailableFreeSpace;
            size = drive.TotalSize;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            logger.Debug("Could not read the Windows drive's free space: " + ex.Message, moduleId);
        }

        int policyValues = PolicyValueCount();
        bool hiberPresent = caps?.HiberFilePresent ?? hiberBytes is > 0;
        return new PowerFacts
        {
            Managed = PowerRules.IsManaged(policyValues),
            ManagedDetail = policyValues > 0 ? $"{Words.Count(policyValues, "power setting is", "power settings are")} set by policy under HKLM\\{PolicyKey}." : null,
            ActiveScheme = active,
            BalancedExists = SchemeExists(PowerPlans.Balanced),
            ProcessorMaxAc = ac,
            ProcessorMaxDc = dc,
            EffectiveMode = ReadEffectiveMode(),
            OnAc = PowerSource.IsOnAcPower(),
            HasBattery = caps?.BatteriesPresent ?? PowerSource.HasBattery(),
            WindowsBuild = Environment.OSVersion.Version.Build,
            FastStartupOn = ReadHiberboot() is { } hiberboot ? hiberboot != 0 : null,
            FastStartupByPolicy = FastStartupByPolicy(),
            HiberFilePresent = hiberPresent,
            HibernateAvailable = caps?.HibernateAvailable ?? hiberPresent,
            FastStartupAvailable = caps?.FastStartupAvailable ?? false,
            HiberFile = hiberPresent ? PowerRules.GuessKind(hiberBytes, memoryBytes) : HiberFileKind.Off,
            HiberFileBytes = hiberBytes,
            Restart = restart,
            RestartPendingSince = PendingSince(restart, logger, moduleId),
            Boots = boots,
            BootsProblem = bootsProblem,
            SystemDriveFreeBytes = free,
            SystemDriveTotalBytes = size,
        };
    }

    /// <inheritdoc />
    public bool IsManaged() => PowerRules.IsManaged(PolicyValueCount());

    /// <inheritdoc />
    public Guid? ActiveScheme()
    {
        if (PowerGetActiveScheme(IntPtr.Zero, out IntPtr pointer) != 0 || pointer == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            return Marshal.PtrToStructure<Guid>(pointer);
        }
        finally
        {
            LocalFree(pointer);
        }
    }

    /// <inheritdoc />
    public uint SetActiveScheme(Guid scheme) => PowerSetActiveScheme(IntPtr.Zero, ref scheme);

    /// <inheritdoc />
    public uint ReadProcessorMaxAc(Guid scheme, out int value) => ReadProcessorMax(scheme, ac: true, out value);

    /// <inheritdoc />
    public uint WriteProcessorMaxAc(Guid scheme, int value)
    {
        Guid subgroup = PowerPlans.ProcessorSubgroup, setting = PowerPlans.ProcessorMax;
        return PowerWriteACValueIndex(IntPtr.Zero, ref scheme, ref subgroup, ref setting, (uint)Math.Clamp(value, 0, 100));
    }

    /// <inheritdoc />
    public bool FastStartupByPolicy()
    {
        using var key = Registry.LocalMachine.OpenSubKey(FastStartupPolicyKey);
        return key?.GetValue("HiberbootEnabled") is not null;
    }

    /// <inheritdoc />
    public int? ReadHiberboot()
    {
        using var key = Registry.LocalMachine.OpenSubKey(SessionPowerKey);
        return key?.GetValue("HiberbootEnabled") as int?;
    }

    /// <inheritdoc />
    public void WriteHiberboot(int? value)
    {
        using var key = Registry.LocalMachine.OpenSubKey(SessionPowerKey, writable: true)
                        ?? throw new IOException($"HKLM\\{SessionPowerKey} is missing.");
        if (value is { } v)
        {
            key.SetValue("HiberbootEnabled", v, RegistryValueKind.DWord);
        }
        else
        {
            key.DeleteValue("HiberbootEnabled", throwOnMissingValue: false);
        }
    }

    /// <inheritdoc />
    public HiberFileKind ReadHiberFileType()
    {
        // Hibernation off means no file; otherwise the file's size against memory tells reduced from full.
        if (Capabilities() is { HibernateAvailable: false })
        {
            return HiberFileKind.Off;
        }

        string root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? @"C:\";
        long? bytes = HiberFileBytes(root);
        return bytes is null
            ? HiberFileKind.Off
            : PowerRules.GuessKind(bytes, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes);
    }

    /// <inheritdoc />
    public Task<ProcessResult> SetHiberFileTypeAsync(ModuleContext context, string moduleId, bool reduced, CancellationToken cancellationToken)
        => ProcessRunner.RunAsync(BatteryProbe.PowerCfgPath, "/hibernate /type " + (reduced ? "reduced" : "full"), context.Logger, moduleId,
            TimeSpan.FromMinutes(2), cancellationToken);

    /// <inheritdoc />
    public async Task<(ProcessResult Result, string? Path)> ExportSchemeAsync(ModuleContext context, string moduleId, Guid scheme, CancellationToken cancellationToken)
    {
        string folder = context.RegistryBackup.SessionFolder;
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, $"power-plan-{scheme:D}.pow");
        // A second backup of the same plan in one session gets its own file rather than replacing the first.
        for (int n = 2; File.Exists(path); n++)
        {
            path = Path.Combine(folder, $"power-plan-{scheme:D}-{n.ToString(CultureInfo.InvariantCulture)}.pow");
        }

        ProcessResult result = await ProcessRunner.RunAsync(BatteryProbe.PowerCfgPath, $"/export \"{path}\" {scheme:D}", context.Logger, moduleId,
            TimeSpan.FromMinutes(1), cancellationToken).ConfigureAwait(false);
        return (result, result.Succeeded && File.Exists(path) ? path : null);
    }

    /// <inheritdoc />
    public async Task<(bool BackedUp, string? Path)> BackupRegistryKeyAsync(ModuleContext context, string moduleId, string key, CancellationToken cancellationToken)
    {
        var backup = await context.RegistryBackup.ExportAsync(key, moduleId, cancellationToken).ConfigureAwait(false);
        return (backup.Succeeded, backup.BackupPath);
    }

    private static uint ReadProcessorMax(Guid scheme, bool ac, out int value)
    {
        Guid subgroup = PowerPlans.ProcessorSubgroup, setting = PowerPlans.ProcessorMax;
        uint raw;
        uint result = ac
            ? PowerReadACValueIndex(IntPtr.Zero, ref scheme, ref subgroup, ref setting, out raw)
            : PowerReadDCValueIndex(IntPtr.Zero, ref scheme, ref subgroup, ref setting, out raw);
        value = result == 0 ? (int)Math.Min(raw, int.MaxValue) : 0;
        return result;
    }

    /// <summary>Every value under the power policy key and its subkeys; a policy with any value at all manages the plans.</summary>
    private static int PolicyValueCount()
    {
        using var key = Registry.LocalMachine.OpenSubKey(PolicyKey);
        return key is null ? 0 : Count(key);

        static int Count(RegistryKey k)
        {
            int count = k.ValueCount;
            foreach (string name in k.GetSubKeyNames())
            {
                using var sub = k.OpenSubKey(name);
                count += sub is null ? 0 : Count(sub);
            }

            return count;
        }
    }

    /// <summary>Whether a plan is among the ones Windows lists.</summary>
    private static bool SchemeExists(Guid wanted)
    {
        var buffer = new byte[16];
        for (uint index = 0; ; index++)
        {
            uint size = (uint)buffer.Length;
            if (PowerEnumerate(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, AccessScheme, index, buffer, ref size) != 0)
            {
                return false;
            }

            if (new Guid(buffer) == wanted)
            {
                return true;
            }
        }
    }

    /// <summary>
    /// When the current pending restart was first seen. Windows does not record it, so the first run that sees
    /// it writes a marker, and a run with no restart pending removes it.
    /// </summary>
    private static DateTimeOffset? PendingSince(RestartState restart, ActionLogger logger, string moduleId)
    {
        try
        {
            if (!restart.RestartPending)
            {
                File.Delete(RestartMarker);
                return null;
            }

            if (File.Exists(RestartMarker)
                && DateTimeOffset.TryParse(File.ReadAllText(RestartMarker).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var seen))
            {
                return seen;
            }

            var now = DateTimeOffset.Now;
            Directory.CreateDirectory(Path.GetDirectoryName(RestartMarker)!);
            File.WriteAllText(RestartMarker, now.ToString("O", CultureInfo.InvariantCulture));
            return now;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.Debug("Could not keep the pending-restart marker: " + ex.Message, moduleId);
            return null;
        }
    }

    /// <summary>The last 60 boots from the System log's Kernel-Boot event 27, which carries the boot type.</summary>
    private static (IReadOnlyList<KernelBoot> Boots, string? Problem) ReadBoots(ActionLogger logger, string moduleId)
    {
        const string query = "*[System[Provider[@Name='Microsoft-Windows-Kernel-Boot'] and (EventID=27)]]";
        var boots = new List<KernelBoot>();
        try
        {
            using var reader = new EventLogReader(new EventLogQuery("System", PathType.LogName, query) { ReverseDirection = true });
            for (EventRecord? record = reader.ReadEvent(); record is not null && boots.Count < 60; record = reader.ReadEvent())
            {
                using (record)
                {
                    if (record.TimeCreated is { } when && PowerRules.ParseBootType(record.ToXml()) is { } type
                        && Enum.IsDefined(typeof(KernelBoot.BootKind), type))
                    {
                        boots.Add(new KernelBoot(new DateTimeOffset(when), (KernelBoot.BootKind)type));
                    }
                }
            }

            return (boots, null);
        }
        catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException)
        {
            logger.Debug("Could not read the boot history: " + ex.Message, moduleId);
            return ([], "The System event log could not be read.");
        }
    }

    private static long? HiberFileBytes(string systemRoot)
    {
        try
        {
            var file = new FileInfo(Path.Combine(systemRoot, "hiberfil.sys"));
            return file.Exists ? file.Length : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>The battery and sleep capabilities Windows reports (<c>SYSTEM_POWER_CAPABILITIES</c>).</summary>
    private static PowerCaps? Capabilities()
    {
        try
        {
            var caps = new byte[76];
            if (!GetPwrCapabilities(caps))
            {
                return null;
            }

            // Offsets in SYSTEM_POWER_CAPABILITIES: SystemS4 6, HiberFilePresent 8, Hiberboot 18, SystemBatteriesPresent 30.
            bool s4 = caps[6] != 0, file = caps[8] != 0, hiberboot = caps[18] != 0;
            return new PowerCaps(file, s4 && file, s4 && file && hiberboot, caps[30] != 0);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    private sealed record PowerCaps(bool HiberFilePresent, bool HibernateAvailable, bool FastStartupAvailable, bool BatteriesPresent);

    /// <summary>
    /// The performance mode Windows 11 has worked out. The registration calls back at once with the current
    /// mode; null on older Windows or when no answer comes within a second.
    /// </summary>
    private static EffectivePowerMode? ReadEffectiveMode()
    {
        int? mode = null;
        using var answered = new ManualResetEventSlim(false);
        EffectivePowerModeCallback callback = (value, _) =>
        {
            mode = value;
            answered.Set();
        };

        try
        {
            if (PowerRegisterForEffectivePowerModeNotifications(EffectivePowerModeV2, callback, IntPtr.Zero, out IntPtr handle) != 0)
            {
                return null;
            }

            try
            {
                answered.Wait(TimeSpan.FromSeconds(1));
            }
            finally
            {
                PowerUnregisterFromEffectivePowerModeNotifications(handle);
                GC.KeepAlive(callback);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }

        return mode is { } m && Enum.IsDefined(typeof(EffectivePowerMode), m) ? (EffectivePowerMode)m : null;
    }

    private const uint AccessScheme = 16;
    private const uint EffectivePowerModeV2 = 2;

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void EffectivePowerModeCallback(int mode, IntPtr context);

    [DllImport("powrprof.dll")]
    private static extern uint PowerGetActiveScheme(IntPtr userRootPowerKey, out IntPtr activePolicyGuid);

    [DllImport("powrprof.dll")]
    private static extern uint PowerSetActiveScheme(IntPtr userRootPowerKey, ref Guid schemeGuid);

    [DllImport("powrprof.dll")]
    private static extern uint PowerReadACValueIndex(IntPtr rootPowerKey, ref Guid schemeGuid, ref Guid subGroupGuid, ref Guid settingGuid, out uint value);

    [DllImport("powrprof.dll")]
    private static extern uint PowerReadDCValueIndex(IntPtr rootPowerKey, ref Guid schemeGuid, ref Guid subGroupGuid, ref Guid settingGuid, out uint value);

    [DllImport("powrprof.dll")]
    private static extern uint PowerWriteACValueIndex(IntPtr rootPowerKey, ref Guid schemeGuid, ref Guid subGroupGuid, ref Guid settingGuid, uint value);

    [DllImport("powrprof.dll")]
    private static extern uint PowerEnumerate(IntPtr rootPowerKey, IntPtr schemeGuid, IntPtr subGroupGuid, uint accessFlags, uint index,
        [Out] byte[] buffer, ref uint bufferSize);

    [DllImport("powrprof.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool GetPwrCapabilities([Out] byte[] capabilities);

    [DllImport("powrprof.dll")]
    private static extern int PowerRegisterForEffectivePowerModeNotifications(uint version, EffectivePowerModeCallback callback,
        IntPtr context, out IntPtr registrationHandle);

    [DllImport("powrprof.dll")]
    private static extern int PowerUnregisterFromEffectivePowerModeNotifications(IntPtr registrationHandle);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);
}
