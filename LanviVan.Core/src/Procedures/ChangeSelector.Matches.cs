using LanviVan.Core.Abstractions;

namespace LanviVan.Core.Procedures;

public static partial class ChangeSelector
{
    /// <summary>
    /// True when a <see cref="ChangeSelection.Matching"/> step names the change: of the step's kind
    /// when it gives one, and named by one of its entries, either as the change's whole identity
    /// (<see cref="ChangeIdentity.Of"/>, what a learned procedure saves) or as words found in its
    /// description (what a person types, such as "quick scan").
    /// </summary>
    private static bool Matches(ProcedureStep step, PlannedChange change)
    {
        // No kind on the step means any change kind; Info rows were already turned away.
        if (step.MatchKind is { } kind && change.Kind != kind) return false;

        string identity = ChangeIdentity.Of(change);
        return step.Match.Any(entry =>
            !string.IsNullOrWhiteSpace(entry)
            && (string.Equals(entry, identity, StringComparison.Ordinal) || Has(change.Description, entry.Trim())));
    }
}
