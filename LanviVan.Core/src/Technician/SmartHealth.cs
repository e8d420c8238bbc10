namespace LanviVan.Core.Technician;

/// <summary>
/// NVMe log page 0x02 (health information) — the layout is fixed by the NVMe spec.
/// Only present for NVMe devices.
/// </summary>
/// <param name="CriticalWarning">Bit 0: spare below threshold · bit 1: over-temperature · bit 2: media went read-only · bit 3: volatile write cache backup failed.</param>
/// <param name="TemperatureC">Null when the drive doesn't report a temperature.</param>
/// <param name="AvailableSpare">Remaining spare capacity, in percent.</param>
/// <param name="AvailableSpareThreshold">Spare level below which the drive raises a warning, in percent.</param>
/// <param name="PercentageUsed">Vendor's estimate of life used; over 100 means past it.</param>
/// <param name="DataUnitsRead">In units of <see cref="BytesPerDataUnit"/> bytes.</param>
/// <param name="DataUnitsWritten">See <paramref name="DataUnitsRead"/>.</param>
/// <param name="PowerCycles">Number of power cycles.</param>
/// <param name="PowerOnHours">Hours powered on.</param>
/// <param name="UnsafeShutdowns">Shutdowns without prior notification.</param>
/// <param name="MediaErrors">Unrecovered data integrity errors.</param>
/// <param name="ErrorLogEntries">Number of error log entries.</param>
/// <param name="WarningTemperatureMinutes">Minutes spent above the warning temperature.</param>
/// <param name="CriticalTemperatureMinutes">Minutes spent above the critical temperature.</param>
public sealed record NvmeHealth(
    byte CriticalWarning,
    int? TemperatureC,
    int AvailableSpare,
    int AvailableSpareThreshold,
    int PercentageUsed,
    ulong DataUnitsRead,
    ulong DataUnitsWritten,
    ulong PowerCycles,
    ulong PowerOnHours,
    ulong UnsafeShutdowns,
    ulong MediaErrors,
    ulong ErrorLogEntries,
    uint WarningTemperatureMinutes,
    uint CriticalTemperatureMinutes)
{
    /// <summary>
    /// 512,000 bytes — the NVMe data unit is 1,000 blocks of 512 bytes, not 512 and not 512*1024,
    /// which is the trap every DataUnits reader falls into.
    /// </summary>
    public const long BytesPerDataUnit = 512_000;

    /// <summary>
    /// Null when the product would overflow a long, so callers must handle a missing total even
    /// though the unit count is known. The cutoff is long.MaxValue / 512,000, about 18.0 trillion
    /// units, roughly 9.2 exabytes. For example, 2,000,000 units gives 1,024,000,000,000 bytes.
    /// </summary>
    public long? BytesRead => Bytes(DataUnitsRead);
    /// <summary>
    /// Same rule as BytesRead. The unit counter is a ulong, so the drive can report values past the
    /// cutoff, and those come back as null rather than wrapping to a negative or wrong total.
    /// </summary>
    public long? BytesWritten => Bytes(DataUnitsWritten);

    /// <summary>Null when the byte count would not fit in a <see cref="long"/>.</summary>
    static long? Bytes(ulong units) =>
        units <= long.MaxValue / BytesPerDataUnit ? (long)units * BytesPerDataUnit : null;
}

/// <summary>
/// A single SMART attribute as reported by the drive.
/// </summary>
/// <param name="Id">Attribute number.</param>
/// <param name="Current">Normalised value.</param>
/// <param name="Worst">Lowest normalised value seen.</param>
/// <param name="Raw">48 bits in the real layout; a long holds every vendor has put there.</param>
/// <param name="Threshold">Null when the device doesn't expose thresholds.</param>
public sealed record SmartAttribute(int Id, int Current, int Worst, long Raw, int? Threshold);

/// <summary>
/// Reliability counters — the numbers that predict the drive dying rather than
/// the size that says there's space.
/// Everything is nullable: a device may have nothing to report for a field.
/// </summary>
/// <param name="TemperatureC">Current temperature.</param>
/// <param name="TemperatureMaxC">Highest temperature.</param>
/// <param name="WearPercent">Percent of life used; can exceed 100 just as NVMe's does, so it's not clamped.</param>
/// <param name="PowerOnHours">Hours powered on.</param>
/// <param name="ReadErrorsCorrected">Corrected read errors.</param>
/// <param name="ReadErrorsUncorrected">Uncorrected read errors.</param>
/// <param name="WriteErrorsCorrected">Corrected write errors.</param>
/// <param name="WriteErrorsUncorrected">Uncorrected write errors.</param>
/// <param name="StartStopCycles">Start/stop cycles so far.</param>
/// <param name="StartStopCyclesMax">Rated start/stop cycles.</param>
/// <param name="LoadUnloadCycles">Load/unload cycles so far.</param>
public sealed record ReliabilityCounters(
    int? TemperatureC,
    int? TemperatureMaxC,
    int? WearPercent,
    long? PowerOnHours,
    long? ReadErrorsCorrected,
    long? ReadErrorsUncorrected,
    long? WriteErrorsCorrected,
    long? WriteErrorsUncorrected,
    long? StartStopCycles,
    long? StartStopCyclesMax,
    long? LoadUnloadCycles);
