using LanviVan.Core.Safety;

namespace LanviVan.Core.Reporting;

/// <summary>
/// A plain-language answer to the one question a technician has after a tool runs:
/// "what did you do, and what was the state of my computer?" It is built once (by
/// <see cref="ReportBuilder"/>) and rendered any number of times (<see cref="TextRenderer"/>),
/// which keeps the English text and its logic in one place.
/// </summary>
/// <param name="Machine">A short, fixed description of the machine for the "Your computer"
/// section - a fact and its answer, no judgement.</param>
/// <param name="StoppedEarly">True if a stop was requested and the run ended before it
/// finished. Reported honestly rather than as a failure.</param>
/// <param name="Preview">Non-null for a preview ("what would change?") run, where nothing
/// was changed and the report shows the plan instead of results.</param>
public sealed record RunReport(
    string Title,
    DateTimeOffset StartedAt,
    DateTimeOffset FinishedAt,
    string ComputerName,
    string RunBy,
    string ToolVersion,
    IReadOnlyList<ReportFact> Machine,
    MachineState Before,
    MachineState After,
    IReadOnlyList<ReportItem> Items,
    IReadOnlyList<ReportAction> Actions,
    RestorePointResult RestorePoint,
    bool StoppedEarly,
    string LogPath,
    ReportPreview? Preview = null)
{
    /// <summary>True when this report is of a preview (nothing actually changed).</summary>
    public bool IsPreview => Preview is not null;

    /// <summary>
    /// Bytes given back by this run: the sum of what its actions reclaimed.
    /// </summary>
    public long BytesReclaimed => Actions.Sum(a => a.BytesReclaimed);

    /// <summary>Total changes actually applied by this run.</summary>
    public int ChangesApplied => Actions.Sum(a => a.Applied);

    /// <summary>Problems the run found and fixed itself (the "I found and fixed" line).</summary>
    public int FixedCount => Items.Count(i => i.Outcome == ItemOutcome.FixedByThisRun);
}
