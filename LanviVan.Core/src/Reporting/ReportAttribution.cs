namespace LanviVan.Core.Reporting;

/// <summary>
/// The whole truth about the run, written down -- but written down in words a normal
/// person can read, because that is the report's entire reason to exist.
///
/// How each line is decided is purely mechanical: the two readings are
/// lined up by issue, and each issue is judged by whether it was a problem before and
/// whether it is one after. The words say which of this toolkit's own steps fixed
/// something, which space this run freed, and what changed on its own.
/// </summary>
public static class ReportAttribution
{
    /// <summary>Which of this toolkit's own tools can fix an issue at all.</summary>
    internal static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> Fixes =
        new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["security-sweep"] = ["av.protection", "av.realtime", "fw.public", "fw.private", "fw.domain"],
        };

    /// <summary>Modules whose own bytes-freed figure counts as space this run made.</summary>
    internal static readonly IReadOnlySet<string> SpaceMakers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "temp-cleanup", "system-cleanup", "browser-cache", "deep-cleanup",
    };

    internal static string ItemKey(Abstractions.Finding f) => f.Key + "|" + f.Label;
    internal static bool IsProblem(Abstractions.Finding? f) => f?.Severity is Abstractions.FindingSeverity.Critical or Abstractions.FindingSeverity.Warning;
    internal static bool IsKnownPresent(Abstractions.Finding? f) => f?.Severity is not (null or Abstractions.FindingSeverity.NotScored);

    /// <summary>
    /// Every issue either reading knew about, judged on its own, then put into words.
    /// </summary>
    public static IReadOnlyList<ReportItem> Compare(
        IReadOnlyList<Abstractions.Finding> before,
        IReadOnlyList<Abstractions.Finding>? after,
        IEnumerable<string> toolsThatChangedSomething,
        SpaceMeasurement? space = null)
    {
        var changed = toolsThatChangedSomething.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only tools that actually applied a change count, so a security issue is credited to this
        // run only if the sweep changed something.
        var fixedByUs = Fixes.Where(f => changed.Contains(f.Key)).SelectMany(f => f.Value).ToHashSet(StringComparer.Ordinal);
        // With no measurement the cleanup tools alone are enough to claim the space; with one, it
        // must agree the rise came from the run.
        var spaceIsOurs = changed.Any(SpaceMakers.Contains) && (space?.RunAccountsForRise ?? true);

        var rules = Scoring.HealthScorer.Rules.ToDictionary(r => r.Key, StringComparer.Ordinal);
        var ruleOrder = Scoring.HealthScorer.Rules.Select((r, i) => (r.Key, i)).ToDictionary(x => x.Key, x => x.i, StringComparer.Ordinal);

        var beforeByKey = Index(before);
        var afterByKey = Index(after ?? []);

        var items = new List<ReportItem>();
        foreach (var key in beforeByKey.Keys.Union(afterByKey.Keys, StringComparer.Ordinal))
        {
            var wasThere = beforeByKey.TryGetValue(key, out var was);
            var isThere = afterByKey.TryGetValue(key, out var now);
            var earlier = wasThere ? was.Finding : null;
            var later = isThere ? now.Finding : null;
            // At least one side holds the key, since keys come from the union of both readings.
            var reading = earlier ?? later!;
            var label = wasThere ? was.Label : now.Label;

            var outcome = (IsProblem(earlier), IsProblem(later)) switch
            {
                (true, true) => ItemOutcome.StillToDo,
                (false, true) => ItemOutcome.NewSinceStart,
                (true, false) when after is null || !IsKnownPresent(later) => ItemOutcome.CouldNotRecheck,

                // Free space is changed by the cleanup tools themselves, so it is credited to
                // this run only when one of them ran and the measurement agrees.
                (true, false) when reading.Key == "disk.free"
                    => spaceIsOurs ? ItemOutcome.FreedByThisRun : ItemOutcome.DownOnYourOwn,
                (true, false) when fixedByUs.Contains(reading.Key) => ItemOutcome.FixedByThisRun,
                (true, false) => ItemOutcome.ChangedOnItsOwn,
                _ => (ItemOutcome?)null,
            };
            if (outcome is null)
            {
                continue;
            }

            // Index keeps only keys that have a rule, so this lookup always succeeds.
            var rule = rules[reading.Key];
            items.Add(new ReportItem(reading.Key, label, outcome.Value,
                earlier?.Value, later?.Value, earlier?.Severity, later?.Severity,
                rule.Reason, rule.Advice));
        }

        // Grouped by outcome order, then the scorer's own rule order, then label, so the same
        // readings always give the same report.
        return items.OrderBy(i => i.Outcome).ThenBy(i => ruleOrder[i.Key]).ThenBy(i => i.Label, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Keys are unique within a reading by contract, but a duplicate must never be able
    /// to take the whole report down with it -- the second copy is kept under its own
    /// numbered entry and label.
    /// </summary>
    private static Dictionary<string, (Abstractions.Finding Finding, string Label)> Index(IEnumerable<Abstractions.Finding> findings)
    {
        var map = new Dictionary<string, (Abstractions.Finding, string)>(StringComparer.Ordinal);
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        // Findings with no key or an unknown rule are dropped here, before any comparison.
        foreach (var finding in findings.Where(f => f.Key is not null && Scoring.HealthScorer.Rules.Any(r => r.Key == f.Key)))
        {
            var identity = ItemKey(finding);
            var ordinal = seen.TryGetValue(identity, out var c) ? c + 1 : 1;
            seen[identity] = ordinal;
            // A second copy of "k|Label" becomes "k|Label#2", labelled "Label (2)", so neither
            // copy is lost and no key collides.
            map[ordinal == 1 ? identity : $"{identity}#{ordinal}"] = (finding, ordinal == 1 ? finding.Label : $"{finding.Label} ({ordinal})");
        }

        return map;
    }
}
