namespace LanviVan.Core.Reporting;

/// <summary>
/// The result of a preview ("What would change?"): what the run <em>would</em> do,
/// one step per module, and the estimated space and change counts.
/// </summary>
/// <param name="Steps">One planned step per module that ran, in run order.</param>
public sealed record ReportPreview(IReadOnlyList<ReportPlannedStep> Steps)
{
    /// <summary>Estimated bytes the whole plan would clear (sum of the steps' estimates).</summary>
    public long BytesToClear => Steps.Sum(s => s.BytesToClear);

    /// <summary>Conservative total of changes the plan would make (sum of the steps).</summary>
    public int Changes => Steps.Sum(s => s.Changes);
}
