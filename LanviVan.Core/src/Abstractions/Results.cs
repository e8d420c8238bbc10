using LanviVan.Core.Startup;

namespace LanviVan.Core.Abstractions;

/// <summary>One thing a check found, shown as a line: label, value and how good or bad it is.</summary>
public sealed class Finding
{
    public string? Key { get; init; }

    public string? Group { get; init; }

    public string Label { get; init; } = "";

    public string Value { get; init; } = "";

    public FindingSeverity Severity { get; init; }

    public string? Note { get; init; }

    public string? Detail { get; init; }

    public string? Link { get; init; }

    public string? LinkText { get; init; }

    public StartupAdvice? Advice { get; init; }
}

/// <summary>One change a tool offers; the user ticks or unticks it before anything is applied.</summary>
public sealed class PlannedChange
{
    public ChangeKind Kind { get; init; }

    public string Description { get; init; } = "";

    public string Target { get; init; } = "";

    public string? Group { get; init; }

    public string? Subject { get; init; }

    public long BytesReclaimed { get; init; }

    public bool IsReversible { get; init; }

    public RiskLevel? Risk { get; init; }

    /// <summary>Ticked by the tool's own suggestion; the tune-up and "all suggested" take only these.</summary>
    public bool Suggested { get; init; }

    public string? SecondConfirmation { get; init; }

    public bool Selected { get; set; } = true;

    /// <summary>The tool's own data for applying this change.</summary>
    public object? State { get; init; }
}

/// <summary>What a check found and what it offers to change.</summary>
public sealed class AnalysisResult
{
    public string ModuleId { get; init; } = "";

    public string Summary { get; init; } = "";

    /// <summary>Why the tool could not check at all; null when it did.</summary>
    public string? BlockedReason { get; init; }

    public IReadOnlyList<Finding> Findings { get; init; } = [];

    public IReadOnlyList<PlannedChange> Changes { get; init; } = [];

    public IReadOnlyList<string> Warnings { get; init; } = [];
}

/// <summary>What applying (or undoing) changes did.</summary>
public sealed class ExecutionResult
{
    public string ModuleId { get; init; } = "";

    public bool Succeeded { get; init; }

    public string Summary { get; init; } = "";

    public int ChangesApplied { get; init; }

    public int ChangesSkipped { get; init; }

    public long BytesReclaimed { get; init; }

    public IReadOnlyList<string> Warnings { get; init; } = [];

    public IReadOnlyList<string> Errors { get; init; } = [];

    public bool WasCancelled { get; init; }

    /// <summary>The change restarts the PC by itself.</summary>
    public bool RestartsNow { get; init; }

    public UndoToken? Undo { get; init; }

    /// <summary>A run that changed nothing, because it was not allowed to.</summary>
    public static ExecutionResult Blocked(string moduleId, string reason) =>
        new() { ModuleId = moduleId, Succeeded = false, Summary = reason };
}

/// <summary>
/// What a tool needs to put its changes back. Saved as JSON in the undo folder, so every member
/// has a public setter and none is required.
/// </summary>
public sealed class UndoToken
{
    public string ModuleId { get; init; } = "";

    public DateTimeOffset CreatedUtc { get; init; }

    public string Description { get; init; } = "";

    public IReadOnlyList<string> BackupPaths { get; init; } = [];

    /// <summary>The tool's own payload, serialised by the tool.</summary>
    public string? PayloadJson { get; init; }
}
