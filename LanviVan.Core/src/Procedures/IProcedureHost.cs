using LanviVan.Core.Abstractions;

namespace LanviVan.Core.Procedures;

/// <summary>
/// What a <see cref="ProcedureRunner"/> runs its steps through: the same check and run path a
/// tool's own page uses, so a procedure's runs get the same recheck, undo record and history.
/// </summary>
public interface IProcedureHost
{
    /// <summary>Checks a module. Never returns null: a check that could not finish comes back blocked.</summary>
    Task<AnalysisResult> AnalyzeAsync(IToolModule module, CancellationToken cancellationToken);

    /// <summary>Runs a module's ticked changes, after the preconditions agreed in the preview.</summary>
    Task<ExecuteOutcome> ExecuteAsync(IToolModule module, AnalysisResult analysis,
        ExecutePreconditions preconditions, CancellationToken cancellationToken);

    /// <summary>Writes one line to the activity log, as a warning when <paramref name="isError"/> is set.</summary>
    void Log(string message, bool isError = false);
}
