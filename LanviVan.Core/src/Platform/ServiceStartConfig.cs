using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.ServiceProcess;
using LanviVan.Core.Logging;
using Microsoft.Win32;

namespace LanviVan.Core.Platform;

/// <summary>
/// Reads services with their start settings, and changes how one starts through the service
/// manager (ChangeServiceConfigW), the same call services.msc makes, so Windows keeps its own
/// bookkeeping of the change.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ServiceStartConfig
{
    private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";

    private const uint ScManagerConnect = 0x0001;
    private const uint ServiceQueryConfig = 0x0001;
    private const uint ServiceChangeConfig = 0x0002;
    private const uint ServiceNoChange = 0xFFFFFFFF;
    private const uint ServiceAutoStart = 2;
    private const uint ServiceDemandStart = 3;
    private const uint ServiceConfigDelayedAutoStartInfo = 3;

    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceDelayedAutoStartInfo
    {
        public int DelayedAutostart;
    }

    [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint OpenSCManager(string? machineName, string? databaseName, uint desiredAccess);

    [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint OpenService(nint manager, string serviceName, uint desiredAccess);

    [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfigW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ChangeServiceConfig(nint service, uint serviceType, uint startType, uint errorControl,
        string? binaryPathName, string? loadOrderGroup, nint tagId, string? dependencies,
        string? serviceStartName, string? password, string? displayName);

    [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ChangeServiceConfig2(nint service, uint infoLevel, ref ServiceDelayedAutoStartInfo info);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(nint handle);

    /// <summary>
    /// Every Win32 service the service manager lists, each with its registry settings. A service
    /// that cannot be read is skipped and counted in the debug log: one locked key must not cost
    /// the rest of the list. Drivers are not listed by the service manager call used here.
    /// </summary>
    public static IReadOnlyList<ServiceRecord> ReadAll(ActionLogger logger, List<string> warnings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(warnings);
        ServiceController[] services;
        try
        {
            services = ServiceController.GetServices();
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            warnings.Add("Could not read the list of services.");
            logger.Error("Could not list the services", "startup-manager", ex);
            return [];
        }

        var records = new List<ServiceRecord>(services.Length);
        var unreadable = 0;
        try
        {
            foreach (var service in services)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    records.Add(Build(service));
                }
                catch (Exception ex) when (ex is InvalidOperationException or Win32Exception
                                               or UnauthorizedAccessException or System.Security.SecurityException or IOException)
                {
                    unreadable++;
                }
            }
        }
        finally
        {
            foreach (var service in services) service.Dispose();
        }

        if (unreadable > 0)
            logger.Debug($"{unreadable} services could not be read and were skipped.", "startup-manager");
        return records;
    }

    /// <summary>One service read fresh, or null when it is not installed.</summary>
    public static ServiceRecord? Query(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        using var service = new ServiceController(name);
        try
        {
            // Reading the status is what tells an installed service from a missing one.
            _ = service.Status;
        }
        catch (InvalidOperationException ex) when (ServiceControl.IsMissing(ex))
        {
            return null;
        }
        return Build(service);
    }

    /// <summary>
    /// Sets how a service starts. A null <paramref name="delayedAutoStart"/> leaves the delayed
    /// flag as it is; otherwise it is written as given. Throws <see cref="Win32Exception"/> when
    /// the service manager refuses.
    /// </summary>
    public static void SetStartType(string name, ServiceStartChoice start, bool? delayedAutoStart)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        var manager = OpenSCManager(null, null, ScManagerConnect);
        if (manager == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            var service = OpenService(manager, name, ServiceChangeConfig | ServiceQueryConfig);
            if (service == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                var startType = start == ServiceStartChoice.Automatic ? ServiceAutoStart : ServiceDemandStart;
                if (!ChangeServiceConfig(service, ServiceNoChange, startType, ServiceNoChange,
                        null, null, 0, null, null, null, null))
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                // The delayed flag only means something for an automatic service, but writing it
                // back as recorded is what undo needs, so it is passed through whenever given.
                if (delayedAutoStart is { } delayed)
                {
                    var info = new ServiceDelayedAutoStartInfo { DelayedAutostart = delayed ? 1 : 0 };
                    if (!ChangeServiceConfig2(service, ServiceConfigDelayedAutoStartInfo, ref info))
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                CloseServiceHandle(service);
            }
        }
        finally
        {
            CloseServiceHandle(manager);
        }
    }

    /// <summary>
    /// The service manager gives the name, the readable display name, whether it runs and who
    /// depends on it; the registry key gives the raw type and start numbers and the program path.
    /// </summary>
    private static ServiceRecord Build(ServiceController service)
    {
        var name = service.ServiceName;
        using var key = Registry.LocalMachine.OpenSubKey(ServicesKey + "\\" + name);
        var dependents = service.DependentServices.Select(d => d.ServiceName).ToList();
        return new ServiceRecord
        {
            Name = name,
            DisplayName = string.IsNullOrWhiteSpace(service.DisplayName) ? name : service.DisplayName,
            ServiceType = key?.GetValue("Type") is int type ? type : (int)service.ServiceType,
            StartType = key?.GetValue("Start") is int startType ? startType : (int)service.StartType,
            DelayedAutoStart = key?.GetValue("DelayedAutostart") is int delayed && delayed != 0,
            BinaryPath = key?.GetValue("ImagePath") as string,
            Account = key?.GetValue("ObjectName") as string,
            LaunchProtected = key?.GetValue("LaunchProtected") is int launch ? launch : 0,
            Dependents = dependents,
            Running = service.Status == ServiceControllerStatus.Running
        };
    }
}
