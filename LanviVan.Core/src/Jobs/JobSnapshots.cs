using LanviVan.Core.Abstractions;
using LanviVan.Core.Reporting;
using LanviVan.Core.Scoring;

namespace LanviVan.Core.Jobs;

/// <summary>
/// Turns a measurement the tool has just taken into a frozen reading of how the computer was.
/// This is kept separate from <see cref="HealthScorer"/> and from <see cref="TuneUpReport"/>:
/// the score and the report are about right now, while a job has to remember a moment.
/// </summary>
public static class JobSnapshots
{
    /// <summary>The group that startup entries are listed under.</summary>
    internal const string StartupGroup = "Starts with Windows";

    /// <param name="healthFindings">The health measurements, or null when there are none yet.</param>
    /// <param name="startupFindings">The startup measurements, or null when there are none yet.</param>
    /// <param name="freeBytes">Free space on the system drive, or null when it cannot be read.</param>
    /// <param name="totalBytes">Total space on the system drive, or null when it cannot be read.</param>
    public static JobSnapshot Take(
        IReadOnlyList<Finding>? healthFindings,
        IReadOnlyList<Finding>? startupFindings,
        long? freeBytes,
        long? totalBytes,
        DateTimeOffset now)
    {
        // Drive space and the startup count are kept even when there are no health findings yet.
        var snapshot = new JobSnapshot
        {
            TakenAt = now,
            FreeBytes = freeBytes,
            TotalBytes = totalBytes,
            StartupCount = StartupCount(startupFindings),
        };

        // With no health findings the score fields stay unset, rather than being a score worked
        // out from nothing.
        if (healthFindings is { Count: > 0 })
        {
            var score = HealthScorer.Score(healthFindings);
            snapshot.HealthPoints = score.Points;
            snapshot.HealthBand = score.BandLabel;
            // Only deductions that actually cost points become open items, and reason and advice
            // are joined into one text.
            snapshot.OpenItems = score.Deductions
                .Where(d => d.Points > 0)
                .Select(d => new JobOpenItem
                {
                    Label = d.Label,
                    Value = d.Value,
                    Advice = $"{d.Reason} {d.Advice}".Trim(),
                })
                .ToList();
        }

        return snapshot;
    }

    /// <summary>Takes the reading from this machine right now. Windows only, as the rest of the drive reads are.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static JobSnapshot TakeNow(IReadOnlyList<Finding>? healthFindings, IReadOnlyList<Finding>? startupFindings)
    {
        // Both drive values may come back null. Take stores them as they are.
        var (free, total) = TuneUpReport.SystemDrive();
        return Take(healthFindings, startupFindings, free, total, DateTimeOffset.Now);
    }

    /// <summary>How many startup entries the list shows as on.</summary>
    public static int? StartupCount(IReadOnlyList<Finding>? startupFindings) =>
        startupFindings?.Count(f => f.Group == StartupGroup && f.Value == "On");
}
