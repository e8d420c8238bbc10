using System.Collections.Generic;

namespace LanviVan.Core.Scoring;

/// <summary>
/// The result of comparing two Score documents. Each list holds
/// one ScoreDeduction per occurrence.
/// </summary>
public sealed record ScoreChange(
    int PointsBefore,
    int PointsAfter,
    IReadOnlyList<ScoreDeduction> Resolved,
    IReadOnlyList<ScoreDeduction> Appeared
)
{
    /// <summary>
    /// Positive when the score rose and negative when it fell; zero when both totals match, even if
    /// deductions were swapped.
    /// </summary>
    public int Delta => PointsAfter - PointsBefore;
}
