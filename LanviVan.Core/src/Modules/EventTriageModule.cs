/*
 * Scans the Windows event logs over a fixed look-back window, rule by rule, and turns the matches
 * into grouped findings. AnalyzeAsync walks EventTriageRules.All. For each rule it reads that
 * rule's log on a worker thread through EventLogScan.Read and keeps one TriageOutcome per readable
 * rule. Logs that cannot be read are gathered into warnings instead. BuildFindings ranks and
 * groups those outcomes, and SummaryText words the headline, which is also reused as the summary
 * finding's note. ExecuteAsync and UndoAsync change nothing.
 */
namespace LanviVan.Core.Modules;

using LanviVan.Core.Abstractions;
using LanviVan.Core.Diagnostics;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;

/// <summary>
/// Reads the Windows event logs and reports the errors that matter, with the noise commentary
/// turned into something a reader can act on. It does not repair anything and cannot be undone.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class EventTriageModule : IToolModule, IReadOnlyTool
{
    /// <summary>
    /// The look-back window in days; it sets the scan start time and is quoted in the summary text.
    /// </summary>
    internal const int Days = 30;

    private const string SummaryGroup = "Summary";
    private const string AttentionGroup = "Worth a look";
    private const string InfoGroup = "For information";
    private const string NoiseGroup = "Normal background messages";
    private const string ClearGroup = "Nothing found";

    public string Id => "event-triage";
    public string Name => "Windows Error Review";
    public ToolCategory Category => ToolCategory.Diagnostics;
    public string Description =>
        "Reads the Windows event logs for the errors that matter, such as drive, memory, " +
        "service and program problems, and explains each one, including which ones are normal " +
        "and safe to ignore. It only looks.";
    public RiskLevel RiskLevel => RiskLevel.Low;
    public bool IncludeInTuneUp => false;
    public bool SupportsUndo => false;

    /// <summary>
    /// Always reports the module as available with no reason; the class-level attribute is the only
    /// platform restriction shown.
    /// </summary>
    public bool IsAvailable(out string? unavailableReason)
    {
        unavailableReason = null;
        return true;
    }

    public async Task<AnalysisResult> AnalyzeAsync(ModuleContext context, CancellationToken cancellationToken)
    {
        var nowUtc = DateTime.UtcNow;
        var sinceUtc = nowUtc.AddDays(-Days);
        var warnings = new List<string>();
        var outcomes = new List<TriageOutcome>();
        // Several rules may share one log, so a set keeps one warning per unreadable log, ignoring
        // case differences in the name.
        var unreadableLogs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var rules = EventTriageRules.All;

        for (var i = 0; i < rules.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var rule = rules[i];
            // Progress runs from 5 toward 90 across the rules: with 10 rules, the rule at index 3
            // reports 5 + 85*3/10 = 30.5. The final "Done" report jumps to 100.
            context.Report(Id, $"Checking: {rule.Title}", 5 + ((85.0 * i) / rules.Count));

            // Task.Run moves the blocking log read off the caller's thread. The token is checked
            // both inside the read and before the task starts.
            var scan = await Task.Run(() => EventLogScan.Read(
                rule.Log,
                rule.IdFilter,
                sinceUtc,
                context.Logger,
                Id,
                rule.Matches,
                rule.CountOnly ? 0 : 200,
                maxTotal: EventLogScan.MaxTotalEvents,
                cancellationToken), cancellationToken).ConfigureAwait(false);

            // A null scan means the log could not be read. That rule then gets no outcome at all,
            // so it shows up neither as a hit nor in the "Checked and clear" list.
            if (scan is null)
            {
                unreadableLogs.Add(rule.Log);
                continue;
            }

            // The truncation flag is passed through so the summary for this rule can reflect a
            // capped read.
            outcomes.Add(EventTriageRules.Summarize(rule, scan.Events, nowUtc, scan.Truncated));
        }

        foreach (var log in unreadableLogs)
        {
            warnings.Add($"Could not read the {LogWord(log)}, so some checks were skipped.");
        }

        var findings = BuildFindings(outcomes);
        var summary = SummaryText(outcomes);
        // The denominator counts only rules whose log was read, not every rule defined.
        context.Logger.Info($"Windows Error Review: {outcomes.Count(o => o.Any)} of {outcomes.Count} rules matched", Id);
        context.Report(Id, "Done", 100);

        return new AnalysisResult
        {
            ModuleId = Id,
            Summary = summary,
            Findings = findings,
            Warnings = warnings
        };
    }

    /// <summary>A friendly name for a log, so a warning does not read "event log log".</summary>
    internal static string LogWord(string log) => log switch
    {
        "System" => "System log",
        "Application" => "Application log",
        "Microsoft-Windows-Windows Defender/Operational" => "Microsoft Defender log",
        _ => $"{log} log"
    };

    /// <summary>
    /// A rule can count toward both totals if it is flagged Noise and also carries Problem or
    /// Attention severity. A noise count of 1 selects "message was"; any higher count selects
    /// "messages were".
    /// </summary>
    internal static string SummaryText(IReadOnlyCollection<TriageOutcome> outcomes)
    {
        var worth = outcomes.Count(o => o.Any && o.Severity is FindingSeverity.Problem or FindingSeverity.Attention);
        var noise = outcomes.Count(o => o.Any && o.Rule.Noise);
        var summary = worth == 0
            ? $"Nothing worth worrying about in the last {Days} days."
            : $"{Words.Count(worth, "thing", "things")} worth a look in the last {Days} days.";

        if (noise > 0)
        {
            summary += $" {Words.Count(noise, "kind", "kinds")} of normal background message{(noise == 1 ? " was" : "s were")} also logged.";
        }

        return summary;
    }

    internal static List<Finding> BuildFindings(IReadOnlyList<TriageOutcome> outcomes)
    {
        var findings = new List<Finding>();
        // Rules with hits are sorted by the Severity enum's order, highest first. Ties are broken
        // by Last7 and then by Last30, so recent activity ranks first.
        var hit = outcomes.Where(o => o.Any)
            .OrderByDescending(o => o.Severity).ThenByDescending(o => o.Last7).ThenByDescending(o => o.Last30)
            .ToList();

        var worth = hit.Count(o => o.Severity is FindingSeverity.Problem or FindingSeverity.Attention);
        // The summary finding is always first. Its severity is Problem if any hit is a Problem,
        // otherwise Attention if anything is worth a look, otherwise Good.
        findings.Add(new Finding
        {
            Group = SummaryGroup,
            Label = $"Last {Days} days",
            Value = worth == 0 ? "Nothing to worry about" : Words.Count(worth, "thing worth a look", "things worth a look"),
            Severity = hit.Any(o => o.Severity == FindingSeverity.Problem) ? FindingSeverity.Problem
                : worth > 0 ? FindingSeverity.Attention : FindingSeverity.Good,
            Note = SummaryText(outcomes)
        });

        foreach (var outcome in hit)
        {
            // The Noise flag takes precedence, so a noise rule lands in the background group
            // whatever its severity.
            findings.Add(new Finding
            {
                Group = outcome.Rule.Noise ? NoiseGroup
                    : outcome.Severity is FindingSeverity.Problem or FindingSeverity.Attention ? AttentionGroup : InfoGroup,
                Label = outcome.Rule.Title,
                Value = EventTriageRules.CountText(outcome),
                Severity = outcome.Severity,
                Note = EventTriageRules.NoteText(outcome),
                Detail = EventTriageRules.DetailText(outcome)
            });
        }

        // Noise and CountOnly rules without hits are left out of the clear list. Unreadable rules
        // never appear here, because they have no outcome.
        var clear = outcomes.Where(o => !o.Any && !o.Rule.Noise && !o.Rule.CountOnly)
            .Select(o => o.Rule.Title).ToList();
        if (clear.Count > 0)
        {
            findings.Add(new Finding
            {
                Group = ClearGroup,
                Label = "Checked and clear",
                Value = Words.Count(clear.Count, "check", "checks"),
                Severity = FindingSeverity.Good,
                Note = "None of these were logged in the last 30 days.",
                Detail = string.Join(Environment.NewLine, clear)
            });
        }

        return findings;
    }

    /// <summary>
    /// Nothing is run, so this reports success without looking at the analysis.
    /// </summary>
    public Task<ExecutionResult> ExecuteAsync(ModuleContext context, AnalysisResult analysis, CancellationToken cancellationToken)
        => Task.FromResult(new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = true,
            Summary = "Windows Error Review only looks, so there was nothing to run."
        });

    /// <summary>
    /// Undo is refused through a blocked result rather than reported as a success.
    /// </summary>
    public Task<ExecutionResult> UndoAsync(ModuleContext context, UndoToken token, CancellationToken cancellationToken)
        => Task.FromResult(ExecutionResult.Blocked(
            Id, "Windows Error Review only looks, so there is nothing to undo."));
}
