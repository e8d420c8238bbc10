namespace LanviVan.Core.Diagnostics;

/// <summary>
/// One reading of Microsoft Defender's signatures and its scan history, which together say whether
/// the computer is being protected at all.
/// </summary>
/// <remarks>
/// <para>
/// For each field, <see langword="null"/> means the source had no value, not that the value was zero.
/// <see cref="SignatureAgeDays"/> and the two scan ages are stored rather than recomputed, so that a
/// report read later still says what it said. <see cref="SignaturesUpdated"/> and
/// <see cref="QuickScanEnd"/> / <see cref="FullScanEnd"/> are the dates behind them.
/// </para>
/// <para>
/// <see cref="FullScanAgeDays"/> is <see langword="null"/> when no full scan is on record.
/// </para>
/// <para>
/// <see cref="RunningMode"/> is kept as Defender's own word rather than mapped to a boolean, so that a
/// passive antivirus stays distinguishable from one that is running.
/// </para>
/// </remarks>
public sealed record DefenderSnapshot(
    string? RunningMode,
    bool? AntivirusEnabled,
    bool? RealTimeProtection,
    DateTime? SignaturesUpdated,
    int? SignatureAgeDays,
    string? SignatureVersion,
    DateTime? QuickScanEnd,
    int? QuickScanAgeDays,
    DateTime? FullScanEnd,
    int? FullScanAgeDays);
