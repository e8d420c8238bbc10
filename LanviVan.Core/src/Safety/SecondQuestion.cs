using LanviVan.Core.Abstractions;
using LanviVan.Core.Platform;

namespace LanviVan.Core.Safety;

/// <summary>
/// How to work out whether to ask the second question about a change.
///
/// A change whose risk is <see cref="RiskLevel.High"/> gets the second
/// question, and so does any change that carries its own wording for it.
///
/// <para>
/// Whether a question is asked, and what it says, is carried by the plan,
/// so a tool cannot drift away from it.
/// </para>
/// </summary>
public static class SecondQuestion
{
    /// <summary>The risk of one change.</summary>
    public static RiskLevel RiskOf(PlannedChange change, RiskLevel toolRisk)
    {
        ArgumentNullException.ThrowIfNull(change);
        return change.Risk ?? toolRisk;
    }

    /// <summary>The highest risk among the ticked changes, or the tool's own when nothing is ticked.</summary>
    public static RiskLevel Highest(IEnumerable<PlannedChange> ticked, RiskLevel toolRisk)
    {
        ArgumentNullException.ThrowIfNull(ticked);
        var risks = ticked.Select(c => RiskOf(c, toolRisk)).ToList();
        return risks.Count == 0 ? toolRisk : risks.Max();
    }

    /// <summary>
    /// The second question for a set of changes, or null when no tick needs
    /// one. <paramref name="notice"/> is text a tool adds on top of the plan,
    /// for example Repair Windows noting that it also repairs the image the
    /// next repair is built from.
    /// </summary>
    public static CarefulQuestion? Build(
        string toolName,
        RiskLevel toolRisk,
        IReadOnlyCollection<PlannedChange> ticked,
        string? notice)
    {
        ArgumentNullException.ThrowIfNull(ticked);

        var own = OwnWords(ticked);
        var permanent = ticked.Where(c => RiskOf(c, toolRisk) == RiskLevel.High).ToList();

        if (permanent.Count == 0 && own.Count == 0) return null;

        var generic = permanent.Any(c => string.IsNullOrWhiteSpace(c.SecondConfirmation));

        var lines = new List<string>();
        if (generic)
            lines.Add($"{toolName} makes changes that cannot be taken back automatically. " +
                      $"If something goes wrong you would need to use the restore point.");

        lines.AddRange(own);
        if (!string.IsNullOrWhiteSpace(notice)) lines.Add(notice.Trim());

        if (generic)
        {
            var changes = ticked.Count;
            var irreversible = ticked.Count(c => !c.IsReversible);
            lines.Add($"{Words.Count(changes, "change", "changes")}, {irreversible} of them permanent.");
        }

        return new CarefulQuestion(lines);
    }

    /// <summary>
    /// The wording a given set of changes asks. Exposed so a tool can show
    /// someone what the next run will ask before they ask for it.
    /// </summary>
    public static IReadOnlyList<string> OwnWords(IEnumerable<PlannedChange> ticked)
        => ticked.Select(c => c.SecondConfirmation?.Trim())
            .Where(t => !string.IsNullOrEmpty(t))
            .Select(t => t!)
            .Distinct(StringComparer.Ordinal)
            .ToList();
}
