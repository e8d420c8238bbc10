namespace LanviVan.Core.Jobs;

/// <summary>A tool that looked at the computer during a job. A check only reads; it changes nothing.</summary>
public sealed class JobCheck
{
    public string ModuleId { get; set; } = string.Empty;

    /// <summary>The tool's name as the report lists it.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>When it was first checked on this job.</summary>
    public DateTimeOffset When { get; set; }
}
