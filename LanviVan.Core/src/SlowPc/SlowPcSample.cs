namespace LanviVan.Core.SlowPc;

/// <summary>
/// One observation of the machine's load, taken a fixed interval into a run.
/// Every figure a collector could not produce is <c>null</c>, not <c>0</c>:
/// "the counter was unavailable" is information, and a reading of zero would
/// be a confident lie.
/// </summary>
public sealed record SlowPcSample
{
    /// <summary>CPU, combined across every core (0-100). The lead signal.</summary>
    public double? CpuUtility { get; init; }

    /// <summary>
    /// Percent of nominal clock delivered — only meaningful next to
    /// <see cref="CpuUtility"/>, since performance drops when the CPU idles.
    /// </summary>
    public double? CpuPerformance { get; init; }

    /// <summary>Share of the busiest physical disk's time spent idle.</summary>
    public double? DiskIdle { get; init; }

    /// <summary>Average time a disk read or write waited, in milliseconds.</summary>
    public double? DiskLatencyMs { get; init; }

    /// <summary>Requests queued against that disk.</summary>
    public double? DiskQueue { get; init; }

    /// <summary>Physical memory still available, in megabytes.</summary>
    public double? AvailableMb { get; init; }

    /// <summary>Pages read in from disk per second — the pagefile-thrash signal.</summary>
    public double? PagesInputPerSec { get; init; }

    /// <summary>How full the committed-memory ceiling is (0-100).</summary>
    public double? CommitPercent { get; init; }

    /// <summary>The busiest GPU engine — so GPU load never masquerades as system load.</summary>
    public double? GpuBusiest { get; init; }

    /// <summary>
    /// The processor's lowest passive-cooling limit, as a percentage of its
    /// <em>maximum</em> clock. 100 is the healthy value.
    /// </summary>
    public double? PassiveLimit { get; init; }

    /// <summary>The processor's lowest policy clock limit right now, in MHz.</summary>
    public uint? MhzLimit { get; init; }

    /// <summary>The processor's maximum clock, in MHz — the ceiling MhzLimit is read against.</summary>
    public uint? MaxMhz { get; init; }

    /// <summary>
    /// Whether the processor is running below its own maximum clock — because
    /// Windows or firmware capped it. <c>null</c> when either clock is unknown.
    /// </summary>
    /// <remarks>
    /// Per-processor, not <see cref="PassiveLimit"/>: that averages every core,
    /// and a single throttling core among many never shifts the average.
    /// </remarks>
    public bool? SpeedCapped => MhzLimit is { } a && MaxMhz is { } b && b > 0 ? a < b : null;

    /// <summary>
    /// Whether Windows gave any figure at all this second, so a run of empty readings is told
    /// apart from a PC that was measured and kept up.
    /// </summary>
    public bool AnyMeasured => CpuUtility is not null || CpuPerformance is not null || DiskIdle is not null
        || DiskLatencyMs is not null || DiskQueue is not null || AvailableMb is not null
        || PagesInputPerSec is not null || CommitPercent is not null || GpuBusiest is not null
        || PassiveLimit is not null || MhzLimit is not null || MaxMhz is not null;
}
