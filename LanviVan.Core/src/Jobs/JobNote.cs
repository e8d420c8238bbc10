namespace LanviVan.Core.Jobs;

/// <summary>A note the technician wrote on a job.</summary>
public sealed class JobNote
{
    public DateTimeOffset When { get; set; }

    public string Text { get; set; } = string.Empty;

    /// <summary>Whether the customer report shows it; otherwise it is for the shop only.</summary>
    public bool IncludeInReport { get; set; }
}
