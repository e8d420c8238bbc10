using LanviVan.Core.Procedures;

namespace LanviVan.Core.Abstractions;

/// <summary>
/// One tool of the toolkit: it checks first and changes nothing, then applies only the changes the
/// user ticked, and where it can, puts them back from the token it handed out.
/// </summary>
public interface IToolModule
{
    /// <summary>Stable kebab-case id, e.g. "temp-cleanup"; history, procedures and pages name tools by it.</summary>
    string Id { get; }

    string Name { get; }

    ToolCategory Category { get; }

    string Description { get; }

    RiskLevel RiskLevel { get; }

    /// <summary>Whether the one-click tune-up may run this tool's suggested changes.</summary>
    bool IncludeInTuneUp { get; }

    bool SupportsUndo { get; }

    bool IsAvailable(out string? unavailableReason);

    /// <summary>Looks and changes nothing.</summary>
    Task<AnalysisResult> AnalyzeAsync(ModuleContext context, CancellationToken cancellationToken);

    /// <summary>Applies the changes of <paramref name="analysis"/> that are still selected.</summary>
    Task<ExecutionResult> ExecuteAsync(ModuleContext context, AnalysisResult analysis, CancellationToken cancellationToken);

    Task<ExecutionResult> UndoAsync(ModuleContext context, UndoToken token, CancellationToken cancellationToken);
}

/// <summary>A tool that only reads: it has nothing to apply.</summary>
public interface IReadOnlyTool
{
}

/// <summary>A tool that must never run without someone watching (not in procedures run unattended, nor Autopilot).</summary>
public interface INeverUnattended
{
}

/// <summary>A tool whose changes go ahead only after a restore point was made, or counted as made, this session.</summary>
public interface IRequiresRestorePoint
{
}

/// <summary>A tool that tells the user, before anything is ticked, what could go wrong.</summary>
public interface IHasRiskNote
{
    string? RiskNote { get; }
}

/// <summary>A tool that shows a notice before its changes are applied.</summary>
public interface IHasApplyNotice
{
    string? ApplyNotice { get; }

    /// <summary>The notice for this set of ticked changes; by default the tool's one notice.</summary>
    string? ApplyNoticeFor(IReadOnlyCollection<PlannedChange> ticked) => ApplyNotice;
}

/// <summary>A tool that asks a careful second question when some of the ticked changes need it.</summary>
public interface IHasCarefulTick
{
    /// <summary>The question to ask, or null when none of the ticked changes needs one.</summary>
    string? TickTextFor(IReadOnlyCollection<PlannedChange> ticked);
}

/// <summary>A tool whose ticked changes can be saved as a set-up list (a procedure) to run on other PCs.</summary>
public interface ISetupListSource
{
    Procedure ToSetupList(string name, IReadOnlyCollection<PlannedChange> ticked);
}
