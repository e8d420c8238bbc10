using LanviVan.Core.Abstractions;
using LanviVan.Core.Safety;

namespace LanviVan.Core.Procedures;

/// <summary>
/// Decides which of a module's changes a step ticks.
/// </summary>
/// <remarks>
/// <b>High risk is excluded before anything else.</b> A procedure may have been written for
/// another machine, and it must not be able to drag a high-risk change into the preview by
/// happening to name the right module. A step that wants one has to ask for it through
/// <see cref="ProcedureStep.IncludeHighRisk"/>.
/// </remarks>
public static partial class ChangeSelector
{
    /// <summary>True when <paramref name="step"/> ticks <paramref name="change"/>.</summary>
    /// <param name="toolTicksIt">
    /// The module's own judgement of the change. This is what
    /// <see cref="ChangeSelection.AllSuggested"/> reads, together with the change's own
    /// <see cref="PlannedChange.Suggested"/>.
    /// </param>
    public static bool Ticks(ProcedureStep step, PlannedChange change, bool toolTicksIt, RiskLevel toolRisk)
    {
        ArgumentNullException.ThrowIfNull(step);
        ArgumentNullException.ThrowIfNull(change);

        // Info rows are findings, not actions, so no selection can tick one, not even with
        // IncludeHighRisk.
        if (change.Kind is ChangeKind.Info) return false;

        // High risk is only ticked when the step asks for it, however the selection is worded.
        if (!step.IncludeHighRisk && SecondQuestion.RiskOf(change, toolRisk) == RiskLevel.High) return false;

        // A selection that is not handled here, CheckOnly included, ticks nothing. An added
        // ChangeSelection value stays inert until it gets its own case.
        return step.Selection switch
        {
            ChangeSelection.AllSuggested => toolTicksIt || change.Suggested,
            ChangeSelection.Matching => Matches(step, change),
            _ => false,
        };
    }

    /// <summary>
    /// Case-insensitive substring test, so "quick scan" also matches "Quick Scan". A null text
    /// never matches.
    /// </summary>
    private static bool Has(string? text, string word) =>
        text is not null && text.Contains(word, StringComparison.OrdinalIgnoreCase);
}
