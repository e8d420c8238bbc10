using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using LanviVan.Core.Hardware;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;
using Microsoft.Win32;

namespace LanviVan.Core.Drivers;

/// <summary>
/// The real machine under the driver-update page: Windows Update policy from the registry, the driver search and
/// install through the Windows Update Agent (<c>Microsoft.Update.Session</c>), devices and their drivers from WMI,
/// and rollback through <c>DiRollbackDriver</c>, the call Device Manager's "Roll Back Driver" button makes.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsDriverPlatform(ActionLogger logger) : IDriverPlatform
{
    private const string ModuleId = "driver-updates";
    private const string PolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate";
    private const string MdmKey = @"SOFTWARE\Microsoft\PolicyManager\current\device\Update";
    private const string BitLockerNamespace = @"root\CIMV2\Security\MicrosoftVolumeEncryption";

    /// <inheritdoc />
    public DriverPolicyFacts ReadPolicy()
    {
        using var policy = Registry.LocalMachine.OpenSubKey(PolicyKey);
        using var au = Registry.LocalMachine.OpenSubKey(PolicyKey + @"\AU");
        using var mdm = Registry.LocalMachine.OpenSubKey(MdmKey);

        // WSUS counts only when the PC is both given a server and told to use it.
        bool wsus = policy?.GetValue("WUServer") is string { Length: > 0 } && au?.GetValue("UseWUServer") is int use && use == 1;
        return new DriverPolicyFacts
        {
            ExcludeDriversPolicy = policy?.GetValue("ExcludeWUDriversInQualityUpdate") as int?,
            ExcludeDriversMdm = mdm?.GetValue("ExcludeWUDriversInQualityUpdate") as int?,
            UsesWsus = wsus,
            DriverSourcePolicy = policy?.GetValue("SetPolicyDrivenUpdateSourceForDriverUpdates") as int?,
        };
    }

    /// <inheritdoc />
    public Task<DriverSearchResult> SearchAsync(CancellationToken cancellationToken) => Task.Run(() =>
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            dynamic searcher = NewSession().CreateUpdateSearcher();
            dynamic result = searcher.Search("IsInstalled=0 and Type='Driver' and IsHidden=0");
            cancellationToken.ThrowIfCancellationRequested();

            // OperationResultCode 2 and 3 are the two kinds of success.
            int code = (int)result.ResultCode;
            if (code is not (2 or 3))
            {
                return new DriverSearchResult([], $"Windows Update did not finish the search ({DriverRules.ResultWords(code)})");
            }

            var updates = new List<DriverUpdateInfo>();
            dynamic found = result.Updates;
            for (int i = 0; i < (int)found.Count; i++)
            {
                updates.Add(ToInfo(found[i]));
            }

            return new DriverSearchResult(updates);
        }
        catch (COMException ex)
        {
            logger.Warning("The Windows Update driver search failed.", ModuleId, UpdateErrors.Format(ex.HResult));
            return new DriverSearchResult([], UpdateErrors.Explain(ex.HResult).Meaning, ex.HResult);
        }
    }, cancellationToken);

    /// <inheritdoc />
    public IReadOnlyList<DeviceInfo> Devices()
        => [.. CimQuery.Query("SELECT DeviceID, Name, ConfigManagerErrorCode, HardwareID, CompatibleID FROM Win32_PnPEntity",
                logger, ModuleId, timeout: TimeSpan.FromSeconds(60))
            .Select(row => new DeviceInfo(
                row.GetString("DeviceID"),
                row.GetString("Name"),
                row.GetInt32("ConfigManagerErrorCode") ?? 0,
                Strings(row, "HardwareID"),
                Strings(row, "CompatibleID")))];

    /// <inheritdoc />
    public FirmwareConditions Conditions()
        => new(PowerSource.IsOnAcPower(), PowerSource.BatteryPercent(), PowerSource.HasBattery(), SystemDriveBitLocker());

    /// <inheritdoc />
    public InstalledDriver? InstalledDriverFor(string? deviceInstanceId)
    {
        if (string.IsNullOrWhiteSpace(deviceInstanceId))
        {
            return null;
        }

        var row = CimQuery.QueryFirst(
            "SELECT InfName, DriverVersion, DriverDate, DriverProviderName FROM Win32_PnPSignedDriver WHERE DeviceID = '"
            + DeviceProblemCodes.WqlString(deviceInstanceId) + "'",
            logger, ModuleId, timeout: TimeSpan.FromSeconds(60));

        // A device with no driver package has nothing to go back to.
        return row?.GetString("InfName") is { Length: > 0 } inf
            ? new InstalledDriver(inf, row.GetString("DriverVersion") ?? "", row.GetDateTime("DriverDate"), row.GetString("DriverProviderName"))
            : null;
    }

    /// <inheritdoc />
    public Task<DriverInstallOutcome> InstallAsync(string updateId, CancellationToken cancellationToken) => Task.Run(() =>
    {
        // The id goes into a search criterion, so only a real update id (a GUID) is let through.
        if (!Guid.TryParse(updateId, out var id))
        {
            return new DriverInstallOutcome(4, 0, false, "find");
        }

        string step = "find";
        try
        {
            dynamic session = NewSession();
            dynamic found = session.CreateUpdateSearcher().Search($"UpdateID='{id:D}'");
            if ((int)found.Updates.Count == 0)
            {
                return new DriverInstallOutcome(4, 0, false, step);
            }

            dynamic updates = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.UpdateColl", throwOnError: true)!)!;
            updates.Add(found.Updates[0]);

            step = "download";
            dynamic downloader = session.CreateUpdateDownloader();
            downloader.Updates = updates;
            dynamic downloaded = downloader.Download();
            int downloadCode = (int)downloaded.ResultCode;
            if (downloadCode is not (2 or 3))
            {
                return new DriverInstallOutcome(downloadCode, (int)downloaded.HResult, false, step);
            }

            step = "install";
            dynamic installer = session.CreateUpdateInstaller();
            installer.Updates = updates;
            dynamic installed = installer.Install();
            dynamic one = installed.GetUpdateResult(0);
            return new DriverInstallOutcome((int)one.ResultCode, (int)one.HResult,
                (bool)installed.RebootRequired || (bool)one.RebootRequired, step);
        }
        catch (COMException ex)
        {
            return new DriverInstallOutcome(4, ex.HResult, false, step);
        }
    }, cancellationToken);

    /// <inheritdoc />
    public DriverRollbackOutcome Rollback(string deviceInstanceId)
    {
        IntPtr set = SetupDiCreateDeviceInfoList(IntPtr.Zero, IntPtr.Zero);
        if (set == InvalidHandle)
        {
            return new DriverRollbackOutcome(false, false, Marshal.GetLastPInvokeError());
        }

        try
        {
            var device = new SpDevinfoData { Size = (uint)Marshal.SizeOf<SpDevinfoData>() };
            if (!SetupDiOpenDeviceInfo(set, deviceInstanceId, IntPtr.Zero, 0, ref device))
            {
                return new DriverRollbackOutcome(false, false, Marshal.GetLastPInvokeError());
            }

            bool done = DiRollbackDriver(set, ref device, IntPtr.Zero, RollbackFlagNoUi, out int reboot);
            return new DriverRollbackOutcome(done, done && reboot != 0, done ? 0 : Marshal.GetLastPInvokeError());
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(set);
        }
    }

    private static dynamic NewSession()
    {
        Type type = Type.GetTypeFromProgID("Microsoft.Update.Session", throwOnError: true)!;
        dynamic session = Activator.CreateInstance(type)!;
        session.ClientApplicationID = AppInfo.Name;
        return session;
    }

    /// <summary>One Windows Update entry as the page reads it. Fields an older agent does not have stay empty.</summary>
    private static DriverUpdateInfo ToInfo(dynamic update)
    {
        var kbs = new List<string>();
        dynamic ids = update.KBArticleIDs;
        for (int i = 0; i < (int)ids.Count; i++)
        {
            kbs.Add((string)ids[i]);
        }

        return new DriverUpdateInfo
        {
            UpdateId = (string)update.Identity.UpdateID,
            Title = (string)update.Title,
            KbArticleIds = kbs,
            MaxDownloadSize = Try(() => (long?)Convert.ToInt64(update.MaxDownloadSize)),
            MsrcSeverity = Try(() => (string?)update.MsrcSeverity),
            BrowseOnly = Try(() => (bool?)update.BrowseOnly) ?? false,
            EulaAccepted = Try(() => (bool?)update.EulaAccepted) ?? true,
            DriverClass = Try(() => (string?)update.DriverClass),
            DriverHardwareId = Try(() => (string?)update.DriverHardwareID),
            DriverManufacturer = Try(() => (string?)update.DriverManufacturer),
            DriverModel = Try(() => (string?)update.DriverModel),
            DriverProvider = Try(() => (string?)update.DriverProvider),
            DriverVerDate = Try(() => (DateTime?)update.DriverVerDate),
        };
    }

    /// <summary>A property the agent may not have on this Windows, or may not fill in, reads as null.</summary>
    private static T? Try<T>(Func<T?> read)
    {
        try
        {
            return read();
        }
        catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or InvalidCastException)
        {
            return default;
        }
    }

    private static IReadOnlyList<string> Strings(ManagementBaseObject row, string name)
    {
        try
        {
            return row[name] is string[] values ? values : [];
        }
        catch (ManagementException)
        {
            return [];
        }
    }

    /// <summary>Whether BitLocker protects the Windows drive; null when that could not be read.</summary>
    private bool? SystemDriveBitLocker()
    {
        string drive = (Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "C:\\").TrimEnd('\\');
        var volume = CimQuery.TryQuery("SELECT DriveLetter, ProtectionStatus FROM Win32_EncryptableVolume", logger, ModuleId, BitLockerNamespace)?
            .FirstOrDefault(v => string.Equals(v.GetString("DriveLetter"), drive, StringComparison.OrdinalIgnoreCase));
        // ProtectionStatus 1 is on, 0 is off and 2 is unknown.
        return volume?.GetInt32("ProtectionStatus") switch
        {
            1 => true,
            0 => false,
            _ => null,
        };
    }

    private const uint RollbackFlagNoUi = 0x1;
    private static readonly IntPtr InvalidHandle = new(-1);

    [StructLayout(LayoutKind.Sequential)]
    private struct SpDevinfoData
    {
        public uint Size;
        public Guid ClassGuid;
        public uint DevInst;
        public IntPtr Reserved;
    }

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern IntPtr SetupDiCreateDeviceInfoList(IntPtr classGuid, IntPtr parent);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiOpenDeviceInfoW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetupDiOpenDeviceInfo(IntPtr set, string instanceId, IntPtr parent, uint flags, ref SpDevinfoData data);

    [DllImport("setupapi.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);

    [DllImport("newdev.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DiRollbackDriver(IntPtr set, ref SpDevinfoData data, IntPtr parent, uint flags, out int needReboot);
}
