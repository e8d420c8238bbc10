namespace LanviVan.Core.Space;

/// <summary>How a scan runs and what it records beyond the tree.</summary>
public sealed record SpaceScanOptions
{
    /// <summary>
    /// How many folders are read at once. Between two and eight: a disk gains little from more, and
    /// one worker would leave a fast drive idle.
    /// </summary>
    public int Parallelism { get; init; } = Math.Clamp(Environment.ProcessorCount, 2, 8);

    /// <summary>How many of the largest files are kept.</summary>
    public int LargestFiles { get; init; } = 100;

    /// <summary>How often progress is reported; anything under 10 ms counts as 10 ms.</summary>
    public TimeSpan ProgressInterval { get; init; } = TimeSpan.FromMilliseconds(250);

    /// <summary>Full paths of files to report in <see cref="SpaceScan.WatchedFiles"/> when the scan meets them.</summary>
    public IReadOnlyCollection<string> WatchFiles { get; init; } = Array.Empty<string>();
}
