using LanviVan.Core.Abstractions;

namespace LanviVan.Core.Jobs;

/// <summary>The plain lines a job keeps for one run: what the tool was given to change.</summary>
public static class JobRunLines
{
    /// <summary>
    /// One line per change that is an action, in the order given, each said once. Information-only
    /// entries change nothing, so they are not listed as work done.
    /// </summary>
    public static IReadOnlyList<string> From(IEnumerable<PlannedChange> changes) =>
        changes
            .Where(change => change.Kind != ChangeKind.Info && !string.IsNullOrWhiteSpace(change.Description))
            .Select(change => change.Description.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();
}
