using System.ComponentModel;
using LanviVan.Core.Logging;
using Microsoft.Win32;
using System.ServiceProcess;

namespace LanviVan.Core.Platform;

/// Stopping and starting Windows services for modules that quiesce the system.
///
/// Services that are simply not running are a normal starting state, not an error: a
/// defragmenter should not abort because a product has nothing to stop. A service that cannot
/// be changed at all, or one that refuses to reach the wanted state within the deadline, is
/// reported through the logger and reflected in the return value, but it never throws; a
/// module decides what to do about it.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class ServiceControl
{
    public static ServiceSnapshot Query(string name)
    {
        try
        {
            using var service = new ServiceController(name);
            // Pending states such as StartPending or StopPending map to Other. This method never
            // produces DisablePending.
            var state = service.Status switch
            {
                ServiceControllerStatus.Stopped => ServiceState.Stopped,
                ServiceControllerStatus.Running => ServiceState.Running,
                _ => ServiceState.Other,
            };
            // ServiceController says what a service is doing; only the registry says whether
            // Windows will start it when it chooses to, and a healthy process tells you nothing
            // about that.
            return new ServiceSnapshot(name, service.DisplayName, state, ReadStartType(name));
        }
        catch (InvalidOperationException)
        {
            // Any InvalidOperationException here is treated as Missing, not only error 1060.
            // ReadStartType does not throw, so this comes from the ServiceController calls.
            return new ServiceSnapshot(name, name, ServiceState.Missing, "Unknown");
        }
        catch (Exception)
        {
            // Any other failure keeps the name as the display name and reports an unknown start
            // type, so callers always get a snapshot and nothing is thrown.
            return new ServiceSnapshot(name, name, ServiceState.Other, "Unknown");
        }
    }

    /// Reads HKLM\SYSTEM\CurrentControlSet\Services\<name>\Start, which holds how Windows is
    /// set to start the service.
    static string ReadStartType(string name)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name);
            // Start is normally a DWORD, which reads back as int. A missing key, a missing value
            // or any other value type reads as "Unknown".
            return key?.GetValue("Start") is int c
                ? c switch { 0 => "Boot", 1 => "System", 2 => "Automatic", 3 => "Manual", 4 => "Disabled", _ => "Unknown" }
                : "Unknown";
        }
        catch { return "Unknown"; }
    }

    /// Returns true when the service is stopped on return, whether it was already so or was stopped.
    public static async Task<bool> StopAsync(
        string name, TimeSpan timeout, ActionLogger logger, string moduleId, CancellationToken cancellationToken)
    {
        try
        {
            using var service = new ServiceController(name);
            try
            {
                // Status is read in its own try so that a service that does not exist can be told
                // apart from other failures before CanStop is touched.
                if (service.Status == ServiceControllerStatus.Stopped)
                {
                    logger.Debug($"{name} was already stopped", moduleId); return true;
                }
            }
            catch (InvalidOperationException ex) when (IsMissing(ex))
            {
                logger.Debug($"{name} is not installed on this computer: {ex.Message}", moduleId);
                // A service that is not installed counts as stopped, so the method reports
                // success.
                return true;
            }
            if (!service.CanStop)
            {
                logger.Warning($"Windows will not let {name} be stopped.", moduleId); return false;
            }
            // Stop only sends the request. Whether the service actually stopped is decided by
            // polling.
            service.Stop();
            return await WaitForAsync(service, ServiceControllerStatus.Stopped, timeout, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) { logger.Error($"Could not stop {name}", moduleId, ex); return false; }
    }

    /// Returns true when the service is running on return, whether it was already or was started.
    public static async Task<bool> StartAsync(
        string name, TimeSpan timeout, ActionLogger logger, string moduleId, CancellationToken cancellationToken)
    {
        try
        {
            using var service = new ServiceController(name);
            // A service that is not installed counts as a success here too, so true does not
            // guarantee that a running service exists.
            try { if (service.Status == ServiceControllerStatus.Running) return true; }
            catch (InvalidOperationException ex) when (IsMissing(ex)) { return true; }
            // A Disabled service refuses Start() with a message that says nothing useful about
            // why, so this is checked first; the state is left exactly as the user set it.
            if (ReadStartType(name).Equals("Disabled", StringComparison.OrdinalIgnoreCase))
            {
                logger.Warning($"{name} is set to Disabled, so it cannot be started. Alberio does not change that setting.", moduleId);
                return false;
            }
            // Start only sends the request. The wait below decides whether the service is really
            // running.
            service.Start();
            return await WaitForAsync(service, ServiceControllerStatus.Running, timeout, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) { logger.Error($"Could not start {name}", moduleId, ex); return false; }
    }

    internal static bool IsMissing(InvalidOperationException ex)
        => ex.InnerException is Win32Exception { NativeErrorCode: 1060 }; // service does not exist

    static async Task<bool> WaitForAsync(
        ServiceController service, ServiceControllerStatus wanted, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The deadline uses wall-clock UTC time, and the service is polled every 400 ms until
        // then.
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            // Cancellation throws OperationCanceledException. In StopAsync and StartAsync the
            // general catch logs it as an error and returns false.
            cancellationToken.ThrowIfCancellationRequested();
            service.Refresh();
            if (service.Status == wanted) return true;
            await Task.Delay(TimeSpan.FromMilliseconds(400), cancellationToken).ConfigureAwait(false);
        }
        // One last check after the deadline lets a service that reached the wanted state during
        // the final delay still count. With a zero or negative timeout, this check is the only one
        // made.
        service.Refresh();
        return service.Status == wanted;
    }
}
