/*
 * Decides whether recent startups are notably slower than earlier ones, and whether to alert about
 * it. Assess compares the median of the last five usable startups with the median of up to twenty
 * before them. When every threshold holds, it names a slow item that is new in the recent startups
 * as the likely cause. Decide takes that verdict and the stored SlowdownMemory, and returns the
 * alert decision with the memory to keep for the next call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanviVan.Core.Boot;

/// <summary>Whether startup is notably slower WITHOUT a fixed limit: the recent five against up to twenty recorded earlier.</summary>
public static class StartupSlowdownRule
{
    public const int RecentCount = 5;
    public const int EarlierMax = 20;
    public const int EarlierMin = 10;
    public const int MinimumStartups = 15;
    public const long MinimumSlowerMs = 15000;
    public const double MinimumSlowerShare = 0.25;
    public const double SpreadTimes = 2;
    public const int RecentAboveNeeded = 4;
    public const int CauseMinRecent = 3;
    public const int CauseMaxEarlier = 1;
    public const long WorseAgainMs = 15000;
    public static readonly TimeSpan RepeatAfter = TimeSpan.FromDays(7);

    public static SlowdownVerdict Assess(IEnumerable<BootRecord> history)
    {
        var usable = BootTimeRules.Usable(history);
        if (usable.Count < MinimumStartups)
        {
            return new SlowdownVerdict(false, 0, 0, null, $"Waiting for {MinimumStartups} recorded startups ({usable.Count} so far).");
        }

        var recent = usable.TakeLast(RecentCount).ToList();
        // With 15 usable startups this holds the 10 before the last five; with 40 it holds
        // startups 16 to 35, dropping the oldest.
        var earlier = usable.Take(usable.Count - RecentCount).TakeLast(EarlierMax).ToList();
        var recentMs = BootTimeRules.Median(recent.Select(b => b.TotalMs));
        var earlierList = earlier.Select(b => b.TotalMs).ToList();
        var earlierMs = BootTimeRules.Median(earlierList);
        var spread = BootTimeRules.Spread(earlierList);
        var slower = recentMs - earlierMs;
        var above = recent.Count(b => b.TotalMs > earlierMs);

        // Example: an earlier median of 40s and a recent median of 60s is 20s slower, and 60s is
        // at least 50s. It still counts only if the earlier spread is under 10s and four of the
        // five recent startups exceed 40s.
        var isSlower = slower >= MinimumSlowerMs &&
                       recentMs >= earlierMs * (1 + MinimumSlowerShare) &&
                       slower > spread * SpreadTimes &&
                       above >= RecentAboveNeeded;
        var headline = isSlower
            ? "Startup is slower than before."
            : $"Within normal variation (recent {BootTimeRules.Duration(recentMs)}, before {BootTimeRules.Duration(earlierMs)}).";

        return new SlowdownVerdict(isSlower, recentMs, earlierMs, isSlower ? LikelyCause(recent, earlier) : null, headline);
    }

    /// <summary>Alert once per stretch of slowness (no fixed limit). Re-alerts only if startup gets notably worse again (15s+)
    /// while still slow, at most once a week. Once it recovers, the memory clears.</summary>
    public static (bool Alert, SlowdownMemory Memory) Decide(SlowdownVerdict verdict, SlowdownMemory memory, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(verdict);
        var state = memory ?? SlowdownMemory.None;

        if (!verdict.IsSlower)
        {
            // Only Active is cleared; AlertedAt and AlertedRecentMs stay as they were.
            return (false, state with { Active = false });
        }
        if (!state.Active)
        {
            return (true, new SlowdownMemory(true, now, verdict.RecentMs));
        }

        // Example: after an alert at 60s, a 74s verdict stays silent. A 75s verdict alerts once
        // seven days have passed, or at once if no alert time is stored.
        var worseAgain = verdict.RecentMs >= state.AlertedRecentMs + WorseAgainMs;
        var cooledDown = state.AlertedAt is not { } at || now - at >= RepeatAfter;
        return worseAgain && cooledDown ? (true, new SlowdownMemory(true, now, verdict.RecentMs)) : (false, state);
    }

    private static BootSlowSummary? LikelyCause(IReadOnlyList<BootRecord> recent, IReadOnlyList<BootRecord> earlier)
    {
        // One upper-cased key set per earlier startup. A candidate needs Times of at least three
        // and may appear in at most one earlier startup. Larger average delay breaks ties, and the
        // result is null when nothing qualifies.
        var earlierKeys = earlier.Select(b => b.SlowItems.Select(i => (i.Kind, Name: i.Name.ToUpperInvariant())).ToHashSet()).ToList();
        return BootTimeRules.TopSlowItems(recent, int.MaxValue)
            .Where(s => s.Times >= CauseMinRecent)
            .Where(s => earlierKeys.Count(k => k.Contains((s.Kind, s.Name.ToUpperInvariant()))) <= CauseMaxEarlier)
            .OrderByDescending(s => s.Times).ThenByDescending(s => s.AverageDelayMs)
            .FirstOrDefault();
    }
}
