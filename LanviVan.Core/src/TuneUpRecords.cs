using LanviVan.Core.Abstractions;
using LanviVan.Core.Safety;

namespace LanviVan.Core;

/// <summary>
/// A single module's contribution to a planned Tune-Up, carrying its analysis and
/// the number/size of the changes the user currently has selected.
/// </summary>
public sealed record TuneUpStep(IToolModule Module, AnalysisResult Analysis)
{
    /// <summary>
    /// The number of changes selected for this step.
    /// </summary>
    public int SelectedChanges => Analysis.Changes.Count(c => c.Selected && c.Kind != ChangeKind.NoChange);

    /// <summary>
    /// The total bytes reclaimed by this step's selected changes.
    /// </summary>
    public long BytesReclaimable => Analysis.Changes.Where(c => c.Selected).Sum(c => c.BytesReclaimed);
}

/// <summary>
/// The planned sequence of a Tune-Up: every runnable module's step plus any modules
/// that could not be analyzed on this machine.
/// </summary>
public sealed record TuneUpPlan(
    IReadOnlyList<TuneUpStep> Steps,
    IReadOnlyList<string> Unavailable)
{
    /// <summary>
    /// The total number of selected changes across every step.
    /// </summary>
    public int TotalChanges => Steps.Sum(s => s.SelectedChanges);

    /// <summary>
    /// The total bytes reclaimed across every step.
    /// </summary>
    public long TotalBytes => Steps.Sum(s => s.BytesReclaimable);

    /// <summary>
    /// <c>true</c> when there is at least one change to apply.
    /// </summary>
    public bool HasWork => TotalChanges > 0;
}

/// <summary>
/// The combined result of a completed Tune-Up run.
/// </summary>
/// <param name="Outcomes">The outcome of each module that ran, in order.</param>
/// <param name="RestorePoint">The system restore point taken before applying, when one was requested.</param>
/// <param name="StoppedEarly">
/// <c>true</c> when the run was halted by a module failure or missing prerequisite.
/// </param>
public sealed record TuneUpOutcome(
    IReadOnlyList<TuneUpModuleOutcome> Outcomes,
    RestorePointResult RestorePoint,
    bool StoppedEarly,
    string Summary)
{
    /// <summary>
    /// The total bytes reclaimed across every module that ran.
    /// </summary>
    public long BytesReclaimed => Outcomes.Sum(o => o.Result.BytesReclaimed);

    /// <summary>
    /// The total changes applied across every module that ran.
    /// </summary>
    public int ChangesApplied => Outcomes.Sum(o => o.Result.ChangesApplied);

    /// <summary>
    /// <c>true</c> when every module applied its changes without error and the run was
    /// not halted early.
    /// </summary>
    public bool Succeeded => Outcomes.All(o => o.Result.Succeeded) && !StoppedEarly;
}

/// <summary>
/// One module's outcome within a Tune-Up run.
/// </summary>
/// <param name="ModuleId">The id of the module that applied its work.</param>
/// <param name="Name">The display name of that module.</param>
/// <param name="Result">The module's execution result.</param>
public sealed record TuneUpModuleOutcome(string ModuleId, string Name, ExecutionResult Result)
{
    /// <summary>
    /// The path to the module's own Safety undo file, or <c>null</c> when the run produced
    /// no undo record (for example when every change in the module failed).
    /// </summary>
    public string? UndoFile { get; init; }
}
