using System.Collections.Generic;

namespace LanviVan.Core.Boot;

/// <summary>The boot times Windows recorded itself.</summary>
public sealed record BootTimes(
    IReadOnlyList<BootRecord> Boots,
    long? FirmwareMs,
    bool? FastStartupOn,
    string? Problem = null)
{
    /// <summary>
    /// Shared instance with no boots, no power data and no problem.
    /// </summary>
    public static BootTimes Empty { get; } = new([], null, null);
}

/// <summary>One pc start-up, as Windows staged it.</summary>
public sealed record BootRecord
{
    /// <summary>When the start-up began.</summary>
    public DateTimeOffset Started { get; init; }

    /// <summary>How long it took end to end - what the user waited.</summary>
    public long TotalMs { get; init; }

    /// <summary>How much of it was the main path (what most people mean by "boot time").</summary>
    public long MainPathMs { get; init; }

    /// <summary>How much of it ran in the background, after the user was already in.</summary>
    public long PostBootMs { get; init; }

    /// <summary>True when Windows flagged this start-up as a slowdown.</summary>
    public bool WindowsSaidSlower { get; init; }

    /// <summary>
    /// Defaults to empty rather than null, so a boot with no slow items can still be enumerated.
    /// </summary>
    public IReadOnlyList<BootSlowItem> SlowItems { get; init; } = [];
}

/// <summary>A driver or program Windows timed during a start-up.</summary>
public sealed record BootSlowItem(BootSlowKind Kind, string Name, long DelayMs);
