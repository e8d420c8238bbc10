using System.Runtime.Versioning;
using System.Security;
using LanviVan.Core.Abstractions;
using Microsoft.Win32;

namespace LanviVan.Core.Platform;

/// <summary>
/// Reads whether Windows is waiting for a restart to finish servicing, and turns that into the
/// result the repair tools return instead of running: DISM, sfc and chkdsk scheduling change
/// nothing useful, or fail, while a half-installed update waits for the restart.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ServicingState
{
    /// <summary>Exists while Component Based Servicing has work waiting for a restart.</summary>
    private const string ServicingKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending";

    /// <summary>Exists while Windows Update has installed updates that need a restart.</summary>
    private const string UpdateKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired";

    /// <summary>
    /// The sentence a blocked tool shows. ProcedureRunner recognises a step that waits for a
    /// restart by an ordinal match on this exact text, so it must not change.
    /// </summary>
    private const string WaitingSentence =
        "Windows is waiting for a restart to finish updating. Restart first, then run this again.";

    /// <summary>Reads both restart flags from HKLM.</summary>
    public static RestartState Read() => new(KeyExists(ServicingKey), KeyExists(UpdateKey));

    /// <summary>Whether either flag is set; the background run's restart check.</summary>
    public static bool RestartPending() => Read().RestartPending;

    /// <summary>
    /// The result a tool returns from its check while a restart is pending, or null when it may go ahead.
    /// </summary>
    public static AnalysisResult? Gate(string moduleId, RestartState state) =>
        state.RestartPending
            ? new AnalysisResult
            {
                ModuleId = moduleId,
                Summary = WaitingSentence,
                BlockedReason = WaitingSentence + " " + Reasons(state),
            }
            : null;

    /// <summary>
    /// The result a tool returns from applying while a restart is pending, or null when it may go ahead.
    /// Nothing has been changed, so it is a failure with no changes applied.
    /// </summary>
    public static ExecutionResult? GateExecution(string moduleId, RestartState state) =>
        state.RestartPending ? ExecutionResult.Blocked(moduleId, WaitingSentence) : null;

    /// <summary>Which of the two records asked for the restart, in words.</summary>
    private static string Reasons(RestartState state)
    {
        var reasons = new List<string>();
        if (state.ServicingRestartPending)
        {
            reasons.Add("Windows servicing has finished installing something");
        }
        if (state.UpdateRestartRequired)
        {
            reasons.Add("Windows Update has installed updates");
        }
        return string.Join(" and ", reasons) + ".";
    }

    /// <summary>
    /// A key that cannot be opened for lack of rights is read as absent: only its existence
    /// counts, and a standard user can normally see both.
    /// </summary>
    private static bool KeyExists(string path)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(path);
            return key is not null;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }
}
