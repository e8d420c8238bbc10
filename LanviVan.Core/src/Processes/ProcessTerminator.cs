using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using LanviVan.Core.Logging;
using Microsoft.Win32.SafeHandles;

namespace LanviVan.Core.Processes;

/// <summary>Outcome of ending one process.</summary>
public sealed record EndProcessResult(bool Succeeded, string Message, int ErrorCode);

/// <summary>
/// Ends one process — nothing else. TerminateProcess on the exact process,
/// verified by creation time first, so a reused process number is never
/// confused for the one the user chose.
///
/// Windows refuses to end protected and critical processes; that is said
/// in plain words.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ProcessTerminator
{
    private const int ErrorAccessDenied = 5;
    private const int ErrorInvalidParameter = 87;

    private const uint WaitObject0 = 0;

    /// <summary>End one process. Writes the outcome to the action log.</summary>
    public static EndProcessResult End(ProcessKey key, string name, string? path, ActionLogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);

        // Every outcome is logged with this command text, including the cases where nothing was
        // ended.
        var command = $"TerminateProcess pid={key.Pid} name={name} path={path ?? "(unknown)"}";

        EndProcessResult Logged(EndProcessResult result)
        {
            logger.Action(result.Succeeded ? $"Ended {name} (process {key.Pid})"
                                           : $"Did not end {name} (process {key.Pid})",
                          "whats-running", command, result.Message, result.ErrorCode);
            return result;
        }

        // Terminate | QueryLimitedInformation | Synchronize
        using var handle = ProcessNative.OpenProcess(0x00101001u, false, key.Pid);

        if (handle.IsInvalid)
        {
            var error = Marshal.GetLastWin32Error();
            if (error == ErrorAccessDenied)
            {
                return Logged(new EndProcessResult(false,
                    $"Windows did not allow Brightfix to end {name}. Windows protects some processes, " +
                    "such as security software.", error));
            }

            // Already gone is what the user asked for.
            if (error == ErrorInvalidParameter)
            {
                return Logged(new EndProcessResult(true, $"{name} had already closed.", error));
            }
            return Logged(new EndProcessResult(false,
                $"Windows could not end {name}: {new Win32Exception(error).Message}", error));
        }

        // The process number may have been reused — never end the wrong program.
        if (key.CreateTime > 0 &&
            ProcessNative.GetProcessTimes(handle, out var createTime, out _, out _, out _) &&
            createTime != key.CreateTime)
        {
            // Error code 0 here, because no Windows call failed.
            return Logged(new EndProcessResult(false,
                $"{name} had already closed, and another program now uses the same number, " +
                "so nothing was ended.", 0));
        }

        // Exit code 1 is what the ended process reports.
        if (!ProcessNative.TerminateProcess(handle, 1))
        {
            var error = Marshal.GetLastWin32Error();
            return Logged(error == ErrorAccessDenied
                ? new EndProcessResult(false,
                    $"Windows did not allow Brightfix to end {name}. Windows protects some processes, " +
                    "such as security software.", error)
                : new EndProcessResult(false,
                    $"Windows could not end {name}: {new Win32Exception(error).Message}", error));
        }

        // Ending is asked of Windows — wait briefly for it to complete.
        var wait = ProcessNative.WaitForSingleObject(handle, 3000);
        // After three seconds without the process closing, the result is still reported as
        // success, because TerminateProcess itself was accepted.
        return Logged(wait == WaitObject0
            ? new EndProcessResult(true, $"{name} was ended.", 0)
            : new EndProcessResult(true, $"Windows was asked to end {name}. It is taking a moment to close.", 0));
    }
}
