/*
 * Immutable records that carry battery data: parsed report contents, recent usage entries, sleep
 * drain totals, and a combined fact set.
 */
namespace LanviVan.Core.Technician;

public sealed record UsagePoint(
                       DateTime LocalStart,
                       TimeSpan? Duration,
                       string EntryType,
                       bool OnAc,
                       long? ChargeCapacity,
                       long? FullChargeCapacity);

public sealed record BatteryReportData
{
    /// <summary>
    /// Collections default to empty arrays, so readers can enumerate them without null checks when
    /// an initializer leaves them out.
    /// </summary>
    public IReadOnlyList<BatteryDetails> Batteries { get; init; } = [];
    public TimeSpan? RuntimeAtFullCharge { get; init; }
    public TimeSpan? RuntimeAtDesignCapacity { get; init; }
    public TimeSpan? StandbyAtFullCharge { get; init; }
    public IReadOnlyList<CapacityPoint> History { get; init; } = [];
    public IReadOnlyList<UsagePoint> RecentUsage { get; init; } = [];
    /// <summary>
    /// Null means unknown, which is distinct from false.
    /// </summary>
    public bool? ConnectedStandby { get; init; }
}

public sealed record SleepDrain(
                    int Sessions,
                    TimeSpan Asleep,
                    long? DrainedMwh,
                    double? PercentPerHour);

public sealed record BatteryFacts
{
    public IReadOnlyList<BatteryDetails> Batteries { get; init; } = [];
    public BatteryReportData? Report { get; init; }
    /// <summary>
    /// The record does not require exactly one of Report and ReportProblem to be set.
    /// </summary>
    public string? ReportProblem { get; init; }
    public bool ModernStandby { get; init; }
    public SleepDrain? Sleep { get; init; }
    public string? SleepProblem { get; init; }
    public int? ChargePercent { get; init; }
}
