using System;
using System.Collections.Generic;
using System.Linq;

namespace LanviVan.Core.Boot;

/// <summary>
/// Every measured startup this PC has had, in order. Pure data and rules: no disk,
/// no clock, no log.
/// </summary>
public sealed record StartupHistory
{
    public const int CurrentVersion = 1;

    /// <summary>
    /// The version of the stored shape. A record from a newer build is refused rather
    /// than overwritten, so downgrading the app does not throw away the record.
    /// </summary>
    public int Version { get; init; } = CurrentVersion;

    /// <summary>When this record began.</summary>
    public DateTimeOffset? RecordingSince { get; init; }

    public DateTimeOffset? LastLooked { get; init; }

    /// <summary>The newest thousand startups are kept.</summary>
    public IReadOnlyList<BootRecord> Boots { get; init; } = Array.Empty<BootRecord>();

    /// <summary>What the monitor already alerted about, so it never alerts twice for one slowdown.</summary>
    public SlowdownMemory Slowdown { get; init; } = SlowdownMemory.None;

    /// <summary>
    /// Version 1, no boots, never looked and no alert remembered.
    /// </summary>
    public static StartupHistory Empty { get; } = new();

    /// <summary>
    /// Adds startups not already here, keeps the newest <see cref="StartupHistoryStore.MaxRecords"/>,
    /// and records that someone looked. A boot read twice, with the same start second,
    /// is one startup.
    /// </summary>
    public (StartupHistory History, int Added) Merge(IEnumerable<BootRecord> boots, DateTimeOffset now)
    {
        // Existing startups are keyed first, so a new boot with the same start second as one
        // already kept is dropped, and so is a second copy within the same batch.
        var seen = Boots.Select(Key).ToHashSet();
        // Startups with no measured time (zero or less) are never added. A null batch adds nothing
        // but still records the look.
        var fresh = (boots ?? Array.Empty<BootRecord>()).Where(b => b.TotalMs > 0 && seen.Add(Key(b))).ToList();
        // Sorted oldest first before trimming, so TakeLast keeps the newest thousand even when the
        // new ones arrive out of order.
        var all = Boots.Concat(fresh).OrderBy(b => b.Started).TakeLast(StartupHistoryStore.MaxRecords).ToList();
        return (this with
        {
            Boots = all,
            LastLooked = now,
            RecordingSince = RecordingSince ?? now,
        }, fresh.Count);
    }

    /// <summary>A day before the newest recorded startup, so a later read does not re-read the whole log.</summary>
    public DateTimeOffset? ReadFrom => Boots.Count == 0 ? null : Boots.Max(b => b.Started).AddDays(-1);

    /// <summary>
    /// Whole seconds since 1970, so two readings of one boot that differ only in fractions of a
    /// second count as one startup.
    /// </summary>
    private static long Key(BootRecord b) => b.Started.ToUnixTimeSeconds();
}
