namespace LanviVan.Core.Abstractions;

// Core and the App name several of these values differently. The second names are aliases of the
// same value, so a check written with either spelling means the same thing. ToString() and saved
// JSON may give either name; both read back as the same value.

/// <summary>Which group of tools a tool belongs to, and so which edition unlocks it.</summary>
public enum ToolCategory
{
    Cleanup,
    Repair,
    Performance,
    Security,
    Privacy,
    Diagnostics,
    Health,
    Snapshot,
    Removal = Cleanup,
    ClearBarriers = Cleanup,
    Status = Health,
    Information = Snapshot,
}

/// <summary>How much a change could upset; ordered, so Low &lt; Medium &lt; High.</summary>
public enum RiskLevel
{
    Low,
    Medium,
    High,
    Safe = Low,
    Conservative = Low,
    Moderate = Medium,
    Aggressive = High,
    NeedsAttention = High,
}

/// <summary>How good or bad a finding is; ordered from harmless to a problem.</summary>
public enum FindingSeverity
{
    Info,
    Good,
    Warning,
    Problem,
    Information = Info,
    Neutral = Info,
    NotScored = Info,
    Ok = Good,
    Success = Good,
    Positive = Good,
    Attention = Warning,
    Concern = Warning,
    Issue = Warning,
    AdviceNotAll = Warning,
    Fault = Warning,
    Bad = Problem,
    Critical = Problem,
    Error = Problem,
    Security = Problem,
}

/// <summary>What kind of thing a planned change does; <see cref="Info"/> is a line that changes nothing.</summary>
public enum ChangeKind
{
    DeleteFile,
    DeleteDirectory,
    RegistryWrite,
    ServiceChange,
    ScheduledTask,
    ProcessCommand,
    Info,
    Note = Info,
    NoChange = Info,
    None = Info,
    State = Info,
    NeedsAttention = Info,
}

/// <summary>Which of a tool's changes a procedure step applies.</summary>
public enum ChangeSelection
{
    CheckOnly,
    AllSuggested,
    Matching,
    None = CheckOnly,
    OnlyCheck = CheckOnly,
    Suggested = AllSuggested,
    AllChecks = AllSuggested,
}

/// <summary>What a procedure does when a step fails.</summary>
public enum StepFailure
{
    Continue,
    Stop,
}

/// <summary>Which part of a run a progress report belongs to.</summary>
public enum ProgressStage
{
    None,
    Analyze,
    Execute,
    Undo,
    RestorePoint,
    Applying = Execute,
    Undoing = Undo,
}
