namespace LanviVan.Core.Procedures;

/// <summary>
///     One thing that happened while a repair ran. <see cref="Outcome" /> is set once a step finished.
/// </summary>
public sealed record ProcedureProgress(
    ProcedureProgressKind Kind,
    int StepNumber,
    int StepCount,
    string Name,
    string Message,
    ProcedureStepOutcome? Outcome = null);
