using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using LanviVan.Core.Logging;

namespace LanviVan.Core.Platform;

/// <summary>What a program run by <see cref="ProcessRunner"/> did.</summary>
/// <param name="StartFailed">The program never ran; <paramref name="StartError"/> holds the Win32 error.</param>
/// <param name="TimedOut">The program was stopped at the timeout.</param>
public sealed record ProcessResult(
    int ExitCode,
    string StandardOutput,
    string StandardError,
    bool TimedOut,
    bool StartFailed = false,
    int? StartError = null)
{
    /// <summary>Everything the program wrote, its output then its errors.</summary>
    public string CombinedOutput => StandardOutput + StandardError;

    /// <summary>Started, finished in time and ended with exit code 0.</summary>
    public bool Succeeded => !StartFailed && !TimedOut && ExitCode == 0;
}

/// <summary>Runs a program with no window, collects its output and records the command in the action log.</summary>
public static class ProcessRunner
{
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(30);

    /// <summary>Runs <paramref name="file"/> with <paramref name="arguments"/> and waits for it, up to the time limit.</summary>
    /// <param name="source">The module id the log entry is filed under.</param>
    /// <param name="progress">Fed each line of output as it arrives.</param>
    /// <param name="outputEncoding">How the program writes its output, when not the console code page.</param>
    /// <param name="stdin">Text written to the program's input, then the input is closed.</param>
    public static async Task<ProcessResult> RunAsync(
        string file,
        string arguments,
        ActionLogger logger,
        string source,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default,
        IProgress<string>? progress = null,
        Encoding? outputEncoding = null,
        string? stdin = null)
    {
        var command = $"{file} {arguments}".TrimEnd();
        var info = new ProcessStartInfo(file, arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = stdin is not null
        };
        // Some tools (sfc) write UTF-16 rather than the console code page.
        if (outputEncoding is not null)
        {
            info.StandardOutputEncoding = outputEncoding;
            info.StandardErrorEncoding = outputEncoding;
        }

        var output = new StringBuilder();
        var error = new StringBuilder();
        using var process = new Process { StartInfo = info };
        process.OutputDataReceived += (_, e) => Collect(output, e.Data, progress);
        process.ErrorDataReceived += (_, e) => Collect(error, e.Data, progress);

        try
        {
            process.Start();
        }
        catch (Win32Exception ex)
        {
            logger.Action($"Could not start {Path.GetFileName(file)}", source, command, ex.Message);
            return new ProcessResult(-1, "", ex.Message, TimedOut: false, StartFailed: true, StartError: ex.NativeErrorCode);
        }

        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        if (stdin is not null)
        {
            try
            {
                await process.StandardInput.WriteAsync(stdin).ConfigureAwait(false);
                process.StandardInput.Close();
            }
            catch (IOException)
            {
                // The program ended before reading its input; its exit code tells the rest.
            }
        }

        using var timer = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timer.CancelAfter(timeout ?? DefaultTimeout);
        var timedOut = false;
        try
        {
            await process.WaitForExitAsync(timer.Token).ConfigureAwait(false);
            // The parameterless wait also drains the redirected output after exit.
            process.WaitForExit();
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { /* already gone */ }
            if (cancellationToken.IsCancellationRequested)
            {
                logger.Action($"Stopped {Path.GetFileName(file)}: cancelled", source, command);
                throw;
            }
            timedOut = true;
        }

        var result = new ProcessResult(timedOut ? -1 : process.ExitCode, Text(output), Text(error), timedOut);
        logger.Action(
            timedOut ? $"Stopped {Path.GetFileName(file)} at the time limit" : $"Ran {Path.GetFileName(file)}",
            source, command, Tail(result.CombinedOutput), timedOut ? null : result.ExitCode);
        return result;
    }

    private static void Collect(StringBuilder into, string? line, IProgress<string>? progress)
    {
        if (line is null)
            return;
        lock (into)
            into.AppendLine(line);
        progress?.Report(line);
    }

    private static string Text(StringBuilder builder)
    {
        lock (builder)
            return builder.ToString();
    }

    // The log keeps the end of long output, where programs put their verdict.
    private static string? Tail(string text)
    {
        text = text.Trim();
        if (text.Length == 0)
            return null;
        return text.Length <= 2000 ? text : "…" + text[^2000..];
    }
}
