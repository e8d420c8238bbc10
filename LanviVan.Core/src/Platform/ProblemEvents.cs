using System.Runtime.Versioning;
using LanviVan.Core.Diagnostics;
using LanviVan.Core.Logging;

namespace LanviVan.Core.Platform;

/// <summary>
/// When each kind of trouble happened, read from the event logs: blue screens, unexpected
/// restarts, program crashes and programs that stopped responding.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ProblemEvents
{
    /// <summary>Each kind with its log and the XPath System predicate that finds its event.</summary>
    private static readonly (ProblemKind Kind, string Log, string Filter)[] Sources =
    [
        (ProblemKind.BlueScreen, "System", "Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting'] and EventID=1001"),
        (ProblemKind.UnexpectedShutdown, "System", "Provider[@Name='Microsoft-Windows-Kernel-Power'] and EventID=41"),
        (ProblemKind.AppCrash, "Application", "Provider[@Name='Application Error'] and EventID=1000"),
        (ProblemKind.AppHang, "Application", "Provider[@Name='Application Hang'] and EventID=1002"),
    ];

    /// <summary>
    /// The local times of every event of each kind since <paramref name="sinceLocal"/>. A kind
    /// whose log could not be read is left out, so the caller can tell "not read" from "none".
    /// </summary>
    public static IReadOnlyDictionary<ProblemKind, IReadOnlyList<DateTime>> Read(DateTime sinceLocal, ActionLogger? logger, string moduleId)
    {
        var result = new Dictionary<ProblemKind, IReadOnlyList<DateTime>>();
        foreach (var (kind, log, filter) in Sources)
        {
            // Only the times are needed, so no event's XML is parsed (maxDetailed 0).
            var scan = EventLogScan.Read(log, filter, sinceLocal.ToUniversalTime(), logger, moduleId, maxDetailed: 0);
            if (scan is null)
            {
                continue;
            }
            result[kind] = scan.Events
                .Where(e => e.TimeUtc != DateTime.MinValue)
                .Select(e => DateTime.SpecifyKind(e.TimeUtc, DateTimeKind.Utc).ToLocalTime())
                .ToList();
        }
        return result;
    }
}
