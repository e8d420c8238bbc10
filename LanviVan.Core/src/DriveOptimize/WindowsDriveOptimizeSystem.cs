/*
 * Reads and changes Windows drive optimization state: volume, partition, disk and physical-disk
 * rows from the Storage WMI namespace, retrim or defrag runs through MSFT_Volume.Optimize,
 * fragmentation figures through Win32_Volume.DefragAnalysis, the ScheduledDefrag task through
 * late-bound Task Scheduler COM, and the DisableDeleteNotification registry value. OptimizeAsync
 * and AnalyzeFragmentationAsync both find the volume by letter, then pass the WMI method to
 * InvokeAsync, which turns the observer's completion, a timeout or caller cancellation into one
 * AsyncCall. ReadSchedule and SetScheduleEnabled each create their own scheduler objects and
 * release them in a finally block. Exceptions of the types each method filters on come back as
 * outcome values or message strings.
 */
using LanviVan.Core.Abstractions;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;
using LanviVan.Core.Safety;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Win32;

namespace LanviVan.Core.DriveOptimize;

/// <summary>
/// Windows: MSFT_Volume Optimize and Win32_Volume DefragAnalysis over WMI, the scheduler
/// over Task Scheduler 2.0 COM, DisableDeleteNotification through Microsoft.Win32.Registry.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class WindowsDriveOptimizeSystem : IDriveOptimizeSystem
{
    /// <summary>
    /// Namespace for the MSFT_* storage classes used by ReadStorage and OptimizeAsync;
    /// fragmentation analysis queries root\cimv2 instead.
    /// </summary>
    internal const string StorageNamespace = @"root\Microsoft\Windows\Storage";

    // Microsoft-owned; the same folder the Optimize Drives GUI lives in.
    internal const string DefragFolder = @"\Microsoft\Windows\Defrag";
    /// <summary>
    /// Task name looked up inside DefragFolder by both ReadSchedule and SetScheduleEnabled.
    /// </summary>
    internal const string DefragTask = "ScheduledDefrag";

    /// <summary>
    /// Written in the HKLM-prefixed form passed to the registry backup export;
    /// ReadTrimRegistryValue opens the same key by its subpath under Registry.LocalMachine instead.
    /// </summary>
    internal const string FileSystemKey = @"HKLM\SYSTEM\CurrentControlSet\Control\FileSystem";

    /// <summary>
    /// Built from the system folder each time it is read, so fsutil is started by full path rather
    /// than found through PATH.
    /// </summary>
    internal static string Fsutil => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "fsutil.exe");

    // WMI optimization has no cancellation hook and can run for hours. When a wait
    // times out, control returns while Windows may still be working on the drive.
    private static readonly TimeSpan AnalyzeTimeout = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan RetrimTimeout = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Retrim shares the 30-minute wait with analysis; only a defrag gets the 8-hour one.
    /// </summary>
    private static readonly TimeSpan DefragTimeout = TimeSpan.FromHours(8);

    /// <summary>
    /// Returns null when any of the four queries yields null, so no reading is built from partial
    /// data. Otherwise volumes and partitions without a usable letter are dropped, partitions and
    /// disks without a number are dropped, and physical disks become a DeviceId-to-MediaType map.
    /// </summary>
    public StorageReading ReadStorage(ActionLogger logger, string moduleId)
    {
        // One round trip per object type, joined in memory.
        var volumes = CimQuery.TryQuery(
            "SELECT DriveLetter, FileSystem, DriveType, FileSystemLabel, Size FROM MSFT_Volume",
            logger, moduleId, StorageNamespace);
        var partitions = CimQuery.TryQuery(
            "SELECT DiskNumber, DriveLetter FROM MSFT_Partition", logger, moduleId, StorageNamespace);
        var disks = CimQuery.TryQuery(
            "SELECT Number, BusType FROM MSFT_Disk", logger, moduleId, StorageNamespace);
        var physical = CimQuery.TryQuery(
            "SELECT DeviceId, MediaType FROM MSFT_PhysicalDisk", logger, moduleId, StorageNamespace);

        if (volumes is null || partitions is null || disks is null || physical is null)
        {
            return null;
        }

        // default for char is '\0', which is what Letter returns when a row has no usable drive
        // letter.
        return new StorageReading(
            volumes
                .Select(v => (Letter: Letter(v), Row: v))
                .Where(v => v.Letter != default)
                .Select(v => new RawVolume(
                    v.Letter,
                    CimQuery.GetString(v.Row, "FileSystem"),
                    CimQuery.GetInt32(v.Row, "DriveType"),
                    CimQuery.GetString(v.Row, "FileSystemLabel"),
                    CimQuery.GetInt64(v.Row, "Size")))
                .ToList(),
            partitions
                .Select(p => (Letter: Letter(p), DiskNumber: CimQuery.GetInt32(p, "DiskNumber")))
                .Where(p => p.Letter != default && p.DiskNumber is not null)
                .Select(p => new RawPartition(p.DiskNumber!.Value, p.Letter))
                .ToList(),
            disks
                .Where(d => CimQuery.GetInt32(d, "Number") is not null)
                .Select(d => new RawDisk(
                    CimQuery.GetInt32(d, "Number")!.Value,
                    CimQuery.GetInt32(d, "BusType")))
                .ToList(),
            physical
                .Where(p => CimQuery.GetString(p, "DeviceId") is not null)
                .GroupBy(p => CimQuery.GetString(p, "DeviceId")!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => CimQuery.GetInt32(g.First(), "MediaType"), StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Accepts DriveLetter as a char, a non-empty string or a ushort, and keeps it only if it is an
    /// ASCII letter, uppercased; null and anything else map to '\0'. For example 'c' becomes 'C',
    /// while an empty string or '\0' stays '\0'.
    /// </summary>
    private static char Letter(ManagementBaseObject o)
    {
        try
        {
            var raw = o["DriveLetter"] switch
            {
                char c => c,
                string s when s.Length > 0 => s[0],
                ushort u => (char)u,
                _ => '\0'
            };

            return char.IsAsciiLetter(raw) ? char.ToUpperInvariant(raw) : '\0';
        }
        catch (ManagementException)
        {
            // Volumes without a letter are an answer, not a failure.
            return '\0';
        }
    }

    /// <summary>
    /// Walks the MSFT_Volume rows and runs Optimize on the first whose letter matches, returning as
    /// soon as that one call ends. The outcome is built with true whenever the call completes,
    /// whatever ReturnValue holds; ReturnValue and ExtendedStatus are passed through for the caller
    /// to judge.
    /// </summary>
    public async Task<OptimizeOutcome> OptimizeAsync(char letter, OptimizeMode mode, CancellationToken cancellationToken)
    {
        // Uppercasing first lets 'd' match Letter's uppercased result; the check below then
        // rejects anything outside A to Z.
        letter = char.ToUpperInvariant(letter);

        if (!char.IsAsciiLetter(letter))
        {
            return OptimizeOutcome.Failed($"Not a drive letter: {letter}");
        }

        try
        {
            var scope = new ManagementScope(StorageNamespace);
            scope.Connect();

            // Selects every volume rather than filtering in WQL; the match is done in code through
            // Letter.
            using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM MSFT_Volume"));

            foreach (ManagementBaseObject raw in searcher.Get())
            {
                // Each row is disposed at the end of its iteration, including rows skipped by
                // continue.
                using var volume = (ManagementObject)raw;

                if (Letter(volume) != letter)
                {
                    continue;
                }

                // One operation flag is set per mode: Retrim sets only ReTrim and Defrag sets only
                // Defrag; any other mode leaves every flag false.
                using var input = volume.GetMethodParameters("Optimize");
                input["ReTrim"] = mode == OptimizeMode.Retrim;
                input["Analyze"] = false;
                input["Defrag"] = mode == OptimizeMode.Defrag;
                input["SlabConsolidate"] = false;
                input["TierOptimize"] = false;

                var call = await InvokeAsync(
                        volume,
                        "Optimize",
                        input,
                        mode == OptimizeMode.Defrag ? DefragTimeout : RetrimTimeout,
                        cancellationToken)
                    .ConfigureAwait(false);

                if (call.Stopped)
                {
                    return OptimizeOutcome.Stopped;
                }

                if (call.Error is { } error)
                {
                    return OptimizeOutcome.Failed(error);
                }

                var output = call.Output;

                // The output object comes from InvokeAsync but is owned here once returned, so it
                // is disposed after its values are copied out.
                try
                {
                    return new OptimizeOutcome(
                        true,
                        ToUInt(output?["ReturnValue"]),
                        Text(output?["ExtendedStatus"]),
                        null,
                        false);
                }
                finally
                {
                    output?.Dispose();
                }
            }

            // Reached when no row matched, including when the query returns no rows.
            return OptimizeOutcome.Failed($"MSFT_Volume lists no volume {letter}:.");
        }
        catch (Exception ex) when (IsWmiFailure(ex))
        {
            return OptimizeOutcome.Failed(WmiError(ex));
        }
    }

    /// <summary>
    /// Unlike OptimizeAsync, filters by letter in the WQL query, using the 'X:' form Win32_Volume
    /// stores; the letter is already limited to A to Z. A stop is reported as a failure, since this
    /// outcome type has no separate stopped state.
    /// </summary>
    public async Task<FragmentationOutcome> AnalyzeFragmentationAsync(char letter, CancellationToken cancellationToken)
    {
        letter = char.ToUpperInvariant(letter);

        if (!char.IsAsciiLetter(letter))
        {
            return FragmentationOutcome.Failed($"Not a drive letter: {letter}");
        }

        try
        {
            // Win32_Volume's DefragAnalysis reports the fragmentation figures.
            var scope = new ManagementScope(@"root\cimv2");
            scope.Connect();

            using var searcher = new ManagementObjectSearcher(
                scope,
                new ObjectQuery($"SELECT * FROM Win32_Volume WHERE DriveLetter = '{letter}:'"));

            foreach (ManagementBaseObject raw in searcher.Get())
            {
                using var volume = (ManagementObject)raw;
                var call = await InvokeAsync(volume, "DefragAnalysis", null, AnalyzeTimeout, cancellationToken).ConfigureAwait(false);

                if (call.Stopped)
                {
                    return FragmentationOutcome.Failed("Stopped waiting");
                }

                if (call.Error is { } error)
                {
                    return FragmentationOutcome.Failed(error);
                }

                var output = call.Output;

                try
                {
                    // DefragAnalysis is an embedded object; when it is absent,
                    // FilePercentFragmentation comes back null while ReturnValue and
                    // DefragRecommended are still reported.
                    var analysis = output?["DefragAnalysis"] as ManagementBaseObject;

                    return new FragmentationOutcome(
                        true,
                        ToUInt(output?["ReturnValue"]),
                        output?["DefragRecommended"] as bool?,
                        ToUInt(analysis?["FilePercentFragmentation"]),
                        null);
                }
                finally
                {
                    output?.Dispose();
                }
            }

            return FragmentationOutcome.Failed($"Win32_Volume lists no volume {letter}:.");
        }
        catch (Exception ex) when (IsWmiFailure(ex))
        {
            return FragmentationOutcome.Failed(WmiError(ex));
        }
    }

    /// <summary>
    /// Built in three shapes: Output with Stopped false and no Error, Stopped true, or an Error
    /// message; Output is null in the last two.
    /// </summary>
    private sealed record AsyncCall(ManagementBaseObject Output, bool Stopped, string Error);

    // Runs the WMI method asynchronously and waits for its completion signal, giving up
    // when the caller cancels or the timeout elapses.
    private static async Task<AsyncCall> InvokeAsync(
        ManagementObject target,
        string method,
        ManagementBaseObject input,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // RunContinuationsAsynchronously keeps the awaiting method from resuming inline on the WMI
        // callback thread or inside the cancellation callback. TrySetResult is used everywhere
        // because completion, timeout and cancellation can race; whichever arrives first wins and
        // later ones are ignored.
        var done = new TaskCompletionSource<AsyncCall>(TaskCreationOptions.RunContinuationsAsynchronously);
        var observer = new ManagementOperationObserver();
        ManagementBaseObject output = null;

        // ObjectReady delivers the out-parameters before Completed fires, so Completed can hand
        // the captured object on.
        observer.ObjectReady += (_, e) => output = e.NewObject;
        // A status of 0x80041032 is reported as Stopped, the same as caller cancellation; any
        // other non-success status becomes an error message naming the status.
        observer.Completed += (_, e) =>
            done.TrySetResult(e.Status == ManagementStatus.NoError
                ? new AsyncCall(output, false, null)
                : (int)e.Status == unchecked((int)0x80041032)
                    ? new AsyncCall(null, true, null)
                    : new AsyncCall(null, false, $"WMI status {e.Status}"));

        // Linking the timeout with the caller token lets either one fire the same registration;
        // the callback then checks the caller token to tell a caller stop from a timeout.
        using var timeoutSource = new CancellationTokenSource(timeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutSource.Token);
        // Failures of observer.Cancel in the WMI exception types are swallowed so the result below
        // is still set.
        using var registration = linked.Token.Register(() =>
        {
            try
            {
                observer.Cancel();
            }
            catch (Exception ex) when (IsWmiFailure(ex))
            {
            }

            // Example: with the 30-minute timeout and no caller cancel the message reads 'within
            // 30 minutes'; with the 8-hour defrag timeout it reads 'within 480 minutes'.
            done.TrySetResult(cancellationToken.IsCancellationRequested
                ? new AsyncCall(null, true, null)
                : new AsyncCall(null, false, $"Windows did not answer within {timeout.TotalMinutes:0} minutes. It may still be working on the drive."));
        });

        // InvokeMethod returns at once; the result arrives later through the observer events or
        // the registration above.
        target.InvokeMethod(observer, method, input, null);
        return await done.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Shared filter for the WMI paths: only these types become failure outcomes, and any other
    /// exception propagates to the caller.
    /// </summary>
    private static bool IsWmiFailure(Exception ex)
        => ex is ManagementException
            or UnauthorizedAccessException
            or COMException
            or InvalidOperationException
            or ArgumentException
            or TimeoutException;

    /// <summary>
    /// Example: a COMException with HResult -1 prints as 'COM error 0xFFFFFFFF: ' plus its message,
    /// because X8 formats the int's raw bits.
    /// </summary>
    private static string WmiError(Exception ex) => ex switch
    {
        ManagementException m => $"WMI error {m.ErrorCode}: {m.Message}",
        UnauthorizedAccessException u => $"Access denied: {u.Message}",
        COMException c => $"COM error 0x{c.HResult:X8}: {c.Message}",
        var other => other.Message
    };

    /// <summary>
    /// Embedded objects are rendered as MOF text so ExtendedStatus always reaches the outcome as a
    /// string or null.
    /// </summary>
    private static string Text(object value) => value switch
    {
        null => null,
        string s => s,
        ManagementBaseObject o => o.GetText(TextFormat.Mof),
        var other => other.ToString()
    };

    /// <summary>
    /// Converts whichever numeric type WMI returned; negative values, non-numeric strings and
    /// unconvertible types give null instead of throwing. For example 5 becomes 5u and -1 becomes
    /// null.
    /// </summary>
    private static uint? ToUInt(object value)
    {
        try
        {
            return value is null ? null : Convert.ToUInt32(value);
        }
        catch (Exception ex) when (ex is InvalidCastException or FormatException or OverflowException)
        {
            return null;
        }
    }

    /// <summary>
    /// Creates the scheduler by ProgID, connects to the local service and reads the ScheduledDefrag
    /// task through dynamic calls. A missing folder or task is reported as Missing; an unregistered
    /// scheduler, a failed start, and COM, binding or cast errors are reported as Unreadable.
    /// </summary>
    public OptimizeSchedule ReadSchedule()
    {
        object service = null;
        object folder = null;
        object task = null;

        try
        {
            var schedulerType = Type.GetTypeFromProgID("Schedule.Service");

            if (schedulerType is null)
            {
                return OptimizeSchedule.Unreadable("Task Scheduler is not registered.");
            }

            service = Activator.CreateInstance(schedulerType);

            if (service is null)
            {
                return OptimizeSchedule.Unreadable("Task Scheduler could not be started.");
            }

            dynamic svc = service;
            svc.Connect();

            // Only the two lookups sit in this inner try, so a not-found error from them means the
            // task is absent; other errors here reach the outer handler.
            try
            {
                folder = svc.GetFolder(DefragFolder);
                task = ((dynamic)folder).GetTask(DefragTask);
            }
            catch (Exception ex) when (IsNotFound(ex))
            {
                return OptimizeSchedule.Missing;
            }

            dynamic defrag = task;

            // The casts assume the COM property types; a mismatch raises a cast or binder
            // exception, which the outer catch turns into Unreadable.
            return new OptimizeSchedule(
                true,
                (bool)defrag.Enabled,
                (int)defrag.State,
                (DateTime)defrag.LastRunTime,
                (int)defrag.LastTaskResult,
                (DateTime)defrag.NextRunTime,
                null);
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or UnauthorizedAccessException
            or System.Reflection.TargetInvocationException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            return OptimizeSchedule.Unreadable(Inner(ex).Message);
        }
        finally
        {
            // Every COM object taken above. Schedule.Service is released after the
            // objects it owns, once the reads no longer need any of them.
            Release(task);
            // Release ignores nulls, so objects never obtained before an early return are skipped.
            Release(folder);
            Release(service);
        }
    }

    /// <summary>
    /// Returns null on success and a message otherwise. Unlike ReadSchedule, a missing folder or
    /// task is not special-cased and comes back as an error string carrying its HResult.
    /// </summary>
    public string SetScheduleEnabled(bool enabled)
    {
        object service = null;
        object folder = null;
        object task = null;

        try
        {
            // The same object GetTask returns, written in place.
            var schedulerType = Type.GetTypeFromProgID("Schedule.Service");

            if (schedulerType is null)
            {
                return "Task Scheduler is not registered.";
            }

            service = Activator.CreateInstance(schedulerType);

            if (service is null)
            {
                return "Task Scheduler could not be started.";
            }

            dynamic svc = service;
            svc.Connect();
            folder = svc.GetFolder(DefragFolder);
            task = ((dynamic)folder).GetTask(DefragTask);

            ((dynamic)task).Enabled = enabled;

            return null;
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or UnauthorizedAccessException
            or System.Reflection.TargetInvocationException
            or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException
            or FileNotFoundException or DirectoryNotFoundException)
        {
            // Example: a wrapped exception with HResult -1 yields '0xFFFFFFFF: ' followed by the
            // inner message.
            var inner = Inner(ex);
            return $"0x{inner.HResult:X8}: {inner.Message}";
        }
        finally
        {
            // Same rule as ReadSchedule: the dynamic calls created RCWs, and they hold
            // their COM objects until something releases them.
            Release(task);
            Release(folder);
            Release(service);
        }
    }

    /// <summary>
    /// Late-bound COM surfaces failures wrapped in a TargetInvocationException; the
    /// useful exception is the inner one.
    /// </summary>
    private static Exception Inner(Exception ex)
        => ex is System.Reflection.TargetInvocationException { InnerException: { } inner }
            ? inner
            : ex;

    // ERROR_FILE_NOT_FOUND / ERROR_PATH_NOT_FOUND, raw or already mapped into an HResult.
    private static bool IsNotFound(Exception ex)
    {
        // Unwrapped first, because a late-bound GetFolder or GetTask failure may arrive inside a
        // TargetInvocationException.
        var inner = Inner(ex);
        var hr = inner.HResult;

        return hr is unchecked((int)0x80070002) or unchecked((int)0x80070003)
            || inner is FileNotFoundException or DirectoryNotFoundException;
    }

    /// <summary>
    /// FinalReleaseComObject drops every reference the wrapper holds at once, so the object must
    /// not be used afterwards; non-COM objects are ignored.
    /// </summary>
    private static void Release(object com)
    {
        if (com is not null && Marshal.IsComObject(com))
        {
            Marshal.FinalReleaseComObject(com);
        }
    }

    /// <summary>
    /// Runs fsutil by full path with a fixed one-minute timeout, passing the argument string as
    /// given; how timeouts and exit codes surface is up to ProcessRunner.
    /// </summary>
    public Task<LanviVan.Core.Platform.ProcessResult> RunFsutilAsync(
        string arguments,
        ModuleContext context,
        string moduleId,
        CancellationToken cancellationToken)
        => ProcessRunner.RunAsync(
            Fsutil,
            arguments,
            context.Logger,
            moduleId,
            timeout: TimeSpan.FromMinutes(1),
            cancellationToken);

    /// <summary>
    /// Returns the value only when it reads back as an int, as a DWORD does; a missing key, a
    /// missing value, another type or an access failure all give null, so null does not tell absent
    /// from unreadable.
    /// </summary>
    public int? ReadTrimRegistryValue()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\FileSystem");
            return key?.GetValue("DisableDeleteNotification") is int value ? value : null;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Exports the whole FileSystem key, not only DisableDeleteNotification, using the
    /// HKLM-prefixed path.
    /// </summary>
    public Task<RegistryBackupResult> BackupFileSystemKeyAsync(
        LanviVan.Core.Abstractions.ModuleContext context,
        string moduleId,
        CancellationToken cancellationToken)
        => context.RegistryBackup.ExportAsync(FileSystemKey, moduleId, cancellationToken);
}
