namespace LanviVan.Core.Jobs;

/// <summary>What kind of work a run attached to a job was. Saved by name in job files.</summary>
public enum JobRunKind
{
    /// <summary>One tool run.</summary>
    Run,

    /// <summary>Putting back what an earlier run changed.</summary>
    Undo,

    /// <summary>A Tune Up of several tools.</summary>
    TuneUp,

    /// <summary>A saved procedure.</summary>
    Procedure,

    /// <summary>The App's name for <see cref="Undo"/>.</summary>
    RevertItem = Undo,
}

/// <summary>One piece of work done on the computer during a job, copied from its History entry.</summary>
public sealed class JobRun
{
    /// <summary>The History entry the run was recorded under.</summary>
    public string HistoryId { get; set; } = string.Empty;

    public DateTimeOffset When { get; set; }

    public JobRunKind Kind { get; set; }

    /// <summary>The tool that ran.</summary>
    public string ModuleId { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string Summary { get; set; } = string.Empty;

    public bool Succeeded { get; set; }

    public long BytesReclaimed { get; set; }

    /// <summary>The plain lines the customer report lists for it.</summary>
    public List<string> Lines { get; set; } = [];

    /// <summary>For an undo, the History entry it reverses.</summary>
    public string? UndoesHistoryId { get; set; }
}
