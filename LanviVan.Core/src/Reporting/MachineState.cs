using LanviVan.Core.Abstractions;
using LanviVan.Core.Scoring;

namespace LanviVan.Core.Reporting;

/// <summary>
/// The immutable snapshot of machine health a session starts and ends in: when it was taken, the full finding set, the
/// graded score, and the system drive's free / total space. Consecutive states diff into a Before → After story, and a
/// sealed run also gets a standalone at-a-glance status line from it.
/// </summary>
public sealed record MachineState(
    DateTimeOffset TakenAt,
    IReadOnlyList<Finding> HealthFindings,
    HealthScore Score,
    long? FreeBytes,
    long? TotalBytes)
{
    /// <summary>
    /// Builds a state from a module's health findings: the score is graded here so the grade and the list can never
    /// disagree, and the space fields are optional (omitted entirely off-Windows or on a failed probe).
    /// </summary>
    public static MachineState From(IReadOnlyList<Finding> healthFindings, DateTimeOffset takenAt, long? freeBytes,
        long? totalBytes) =>
        new(takenAt, healthFindings, HealthScorer.Score(healthFindings), freeBytes, totalBytes);

    /// <summary>
    /// Whether the health module checked this machine at all, i.e. it produced at least one finding. Every surface
    /// shares this one definition, so they can't drift.
    /// </summary>
    public bool Checked => HealthFindings.Count > 0;
}
