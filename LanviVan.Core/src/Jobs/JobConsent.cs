namespace LanviVan.Core.Jobs;

/// <summary>What the customer agreed to at intake. Each one is ticked by the technician, never assumed.</summary>
public sealed class JobConsent
{
    /// <summary>The customer agreed to work on the computer.</summary>
    public bool WorkOnComputer { get; set; }

    /// <summary>The customer agreed to a restore point and to changes to settings and programs.</summary>
    public bool RestorePointAndChanges { get; set; }

    /// <summary>The customer was told their files are their responsibility and offered a backup.</summary>
    public bool DataResponsibilityExplained { get; set; }

    /// <summary>When the consent was recorded: the moment the job was started.</summary>
    public DateTimeOffset? RecordedAt { get; set; }
}
