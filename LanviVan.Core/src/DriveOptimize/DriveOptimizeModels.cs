/*
 * Immutable records for drive optimization: fragmentation results per drive letter, the input
 * snapshot a plan is built from, and the resulting plan.
 */
using LanviVan.Core.Abstractions;

namespace LanviVan.Core.DriveOptimize;

public sealed record FragmentationOutcome(bool Reached, uint? ReturnValue, bool? Recommended, uint? FilesFragmented, string? Error)
{
    /// <summary>
    /// Success needs a reached target and a return value of exactly zero, so a null return value
    /// counts as failure.
    /// </summary>
    public bool Succeeded => Reached && ReturnValue == 0;

    /// <summary>
    /// Marks the target unreached, keeps only the error text and leaves every reading null.
    /// </summary>
    public static FragmentationOutcome Failed(string error) => new(false, null, null, null, error);
}

public sealed record DriveChange(DriveAction Action, char? Letter = null);

public sealed record DriveOptimizeInput(
    IReadOnlyList<DriveVolume> Volumes,
    IReadOnlyDictionary<char, FragmentationOutcome> Analysis,
    OptimizeSchedule Schedule,
    TrimReading Trim,
    string? TrimDetail,
    int? TrimRegistryValue,
    DateTimeOffset Now);

public sealed record DrivePlan(
    string Summary,
    IReadOnlyList<Finding> Findings,
    IReadOnlyList<PlannedChange> Changes,
    IReadOnlyList<string> Warnings);
