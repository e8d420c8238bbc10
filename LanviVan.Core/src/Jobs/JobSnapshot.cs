namespace LanviVan.Core.Jobs;

/// <summary>How the computer measured at one moment of a job: at intake, or after the work.</summary>
public sealed class JobSnapshot
{
    public DateTimeOffset TakenAt { get; set; }

    /// <summary>The health score, or null when Health Check had not run.</summary>
    public int? HealthPoints { get; set; }

    /// <summary>The score's band in words, as the score labelled it then.</summary>
    public string? HealthBand { get; set; }

    /// <summary>Free space on the Windows drive, or null when it could not be read.</summary>
    public long? FreeBytes { get; set; }

    /// <summary>Size of the Windows drive, or null when it could not be read.</summary>
    public long? TotalBytes { get; set; }

    /// <summary>How many programs started with Windows, or null when that was not checked.</summary>
    public int? StartupCount { get; set; }

    /// <summary>What still cost health points at the time, for the recommendations.</summary>
    public List<JobOpenItem> OpenItems { get; set; } = [];
}

/// <summary>Something that still needed attention when a snapshot was taken.</summary>
public sealed class JobOpenItem
{
    public string Label { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;

    /// <summary>Why it matters and what to do, in one text.</summary>
    public string Advice { get; set; } = string.Empty;
}
