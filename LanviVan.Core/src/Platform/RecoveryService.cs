/*
 * Immutable records carrying recovery feature states: the recovery environment, quick machine
 * recovery and its settings, point-in-time restore, system protection, and the raw evidence behind
 * a restore verdict.
 */
namespace LanviVan.Core.Platform;

public sealed record RecoveryEnvironmentStatus(bool Enabled, int? Disk, int? Partition, string Source);

public sealed record QuickMachineRecoverySettings(
    bool CloudRemediation,
    bool? AutoRemediation,
    string? TotalWaitTime,
    string? WaitInterval);

/// <summary>
/// Settings defaults to null, so a status can be built from State and Detail alone.
/// </summary>
public sealed record QuickMachineRecoveryStatus(
    FeatureState State,
    string Detail,
    QuickMachineRecoverySettings? Settings = null);

public sealed record PointInTimeRestoreStatus(
    FeatureState State,
    string Detail);

/// <summary>
/// DisabledByPolicy defaults to false when only State and Detail are given.
/// </summary>
public sealed record SystemProtectionStatus(
    FeatureState State,
    string Detail,
    bool DisabledByPolicy = false);

public sealed record PointInTimeRestoreEvidence(
    bool KeyPresent,
    int? ActiveUx,
    DateTime? NewestRestorePointUtc,
    int RestorePointCount,
    string OffByDefaultBecause);
