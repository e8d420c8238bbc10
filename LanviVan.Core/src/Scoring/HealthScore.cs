using LanviVan.Core.Abstractions;

namespace LanviVan.Core.Scoring;

/// <summary>
/// One deduction from the score, with the words that go with it.
/// </summary>
public sealed record ScoreDeduction(
    string Key,
    string Label,
    string Value,
    FindingSeverity Severity,
    int Points,
    string Reason,
    string Advice,
    bool AlreadyCounted);

/// <summary>
/// The result of scoring a scan.
/// </summary>
/// <remarks>
/// Anything that was not checked is listed under <see cref="NotChecked"/>.
/// </remarks>
public sealed record HealthScore(
    int Points,
    HealthBand Band,
    IReadOnlyList<ScoreDeduction> Deductions,
    IReadOnlyList<string> NotChecked)
{
    /// <summary>The band's name, which is what the result screen prints.</summary>
    public string BandLabel => Band switch
    {
        HealthBand.Healthy => "Healthy",
        HealthBand.NeedsAttention => "Needs attention",
        HealthBand.AtRisk => "At risk",
        _ => "Not fully checked",
    };

    /// <summary>
    /// <c>true</c> when nothing is listed under <see cref="NotChecked"/>.
    /// </summary>
    public bool IsComplete => NotChecked.Count == 0;
}
