using LanviVan.Core.History;

namespace LanviVan.Core.Background;

/// <summary>
/// Which History and undo lines one Autopilot run should leave behind.
/// </summary>
/// <remarks>
/// <para>
/// Autopilot records one line per module that changed something or can be undone — and the run itself as a
/// whole — so the screens stay honest at both levels: the detail lines stay individually undoable while the
/// single Autopilot row says what it did as a whole and links the saved report.
/// </para>
/// </remarks>
public static class AutopilotHistory
{
    /// <summary>
    /// The History lines <paramref name="outcome" /> should produce, in the order they were stored.
    /// </summary>
    /// <param name="outcome">What the run did.</param>
    /// <param name="summary"><see cref="AutopilotWording.Summary" /> of the same outcome.</param>
    /// <param name="reportFile">
    /// The saved report to point the Autopilot line at, or <see langword="null" /> when there is none.
    /// </param>
    /// <param name="when">When the run finished.</param>
    public static IReadOnlyList<HistoryEntry> Entries(
        TuneUpOutcome outcome, string summary, string? reportFile, DateTimeOffset when)
    {
        // Module lines are added first and the Autopilot line last, which is the stored order that
        // callers rely on.
        ArgumentNullException.ThrowIfNull(outcome);

        var entries = new List<HistoryEntry>();

        // Modules that changed something or left an undo behind.
        foreach (var module in outcome.Outcomes.Where(o =>
                     o.Result.ChangesApplied > 0 || o.Result.Undo is not null))
        {
            entries.Add(new HistoryEntry
            {
                Id = RunHistory.NewId(),
                When = when,
                Kind = HistoryKind.Run,
                ModuleId = module.ModuleId,
                Title = module.Name + " (Autopilot)",
                Summary = module.Result.Summary,
                Succeeded = module.Result.Succeeded,
                BytesReclaimed = module.Result.BytesReclaimed,
                UndoFile = module.UndoFile,
                Reversible = module.Result.Undo is not null
            });
        }

        // The overall line carries the report link and no undo file; undo stays with the module
        // lines.
        entries.Add(new HistoryEntry
        {
            Id = RunHistory.NewId(),
            When = when,
            Kind = HistoryKind.Autopilot,
            ModuleId = AutopilotWording.ModuleId,
            Title = AutopilotWording.Name,
            Summary = summary,
            Succeeded = outcome.Succeeded,
            BytesReclaimed = outcome.BytesReclaimed,
            ReportFile = reportFile
        });

        return entries;
    }
}
