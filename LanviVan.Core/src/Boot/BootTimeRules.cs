using System.Globalization;

namespace LanviVan.Core.Boot;

// The numbers the startup-time work decides from, and nothing else: every caller reasons from the same medians and the
// same rounding. No UI, no event log, no clock: values in, numbers out.
public static class BootTimeRules
{
    // "Typical" means the middle of this many startups - enough to be representative, few enough to stay current.
    public const int TypicalOf = 10;

    // How many slow items the record keeps per boot.
    public const int MaxItemsPerBoot = 10;

    // Above this, the time before Windows starts counts as slow firmware.
    public const long SlowFirmwareMs = 15_000;

    // The middle of the values. The middle of the two middle ones when there is an even number: the usual definition,
    // and the one integers can honour without a fraction of a millisecond that means nothing.
    public static long Median(IEnumerable<long> values)
    {
        // Sorts a copy, so the caller's order is left as it is.
        var ordered = values.OrderBy(v => v).ToArray();
        if (ordered.Length == 0)
        {
            // Returns 0 for no values; callers must not read that as a measured time.
            return 0;
        }

        var mid = ordered.Length / 2;
        // Integer division floors the mean of the two middle values. For example, 1000 and 1001
        // give 1000.
        return ordered.Length % 2 == 1 ? ordered[mid] : (ordered[mid - 1] + ordered[mid]) / 2;
    }

    // How far apart the measurements are: the median distance from the median.
    public static long Spread(IReadOnlyCollection<long> values)
    {
        if (values.Count == 0)
        {
            return 0;
        }

        var middle = Median(values);
        // Example: 10, 12, 20 have a median of 12. The distances 2, 0, 8 have a median of 2.
        return Median(values.Select(v => Math.Abs(v - middle)));
    }

    // The boots with a measured startup time, oldest first. A startup without a measured time says nothing about how
    // long a startup takes, so it is left out of every calculation.
    public static IReadOnlyList<BootRecord> Usable(IEnumerable<BootRecord> boots) =>
        (boots ?? Array.Empty<BootRecord>()).Where(b => b.TotalMs > 0).OrderBy(b => b.Started).ToList();

    // "Typical startup": the middle of the last TypicalOf usable boots.
    public static BootRecord? Typical(IEnumerable<BootRecord> boots)
    {
        // Usable orders oldest first, so TakeLast keeps the newest ten.
        var recent = Usable(boots).TakeLast(TypicalOf).ToList();
        // The result is a synthetic record dated at the latest boot. Each part is its own median,
        // so MainPathMs plus PostBootMs need not add up to TotalMs.
        return recent.Count == 0 ? null : new BootRecord
        {
            Started = recent[^1].Started,
            TotalMs = Median(recent.Select(b => b.TotalMs)),
            MainPathMs = Median(recent.Select(b => b.MainPathMs)),
            PostBootMs = Median(recent.Select(b => b.PostBootMs)),
        };
    }

    // "What slowed startup down", most costly first. The ranking is the average delay weighted by how often the item
    // happens. Each item is counted once per boot, however many times it was logged there.
    public static IReadOnlyList<BootSlowSummary> TopSlowItems(IEnumerable<BootRecord> boots, int max = 5)
    {
        // The upper-case key makes "Foo.sys" and "FOO.SYS" one item. The first spelling seen is
        // the one shown.
        return (boots ?? Array.Empty<BootRecord>())
            .SelectMany(b => b.SlowItems.DistinctBy(i => (i.Kind, i.Name.ToUpperInvariant())))
            .GroupBy(i => (i.Kind, Name: i.Name.ToUpperInvariant()))
            .Select(g => new BootSlowSummary(g.Key.Kind, g.First().Name, g.Count(), (long)g.Average(i => i.DelayMs)))
            .OrderByDescending(s => s.Weight)
            .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .Take(max)
            .ToList();
    }

    // Which boot a startup item happened in, by time: the nearest boot within this window. An item that falls inside
    // no boot's window is dropped.
    public static readonly TimeSpan GroupWindow = TimeSpan.FromMinutes(10);

    public static IReadOnlyList<BootRecord> Group(
        IReadOnlyList<(DateTimeOffset Started, BootRecord Boot)> boots,
        IReadOnlyList<(DateTimeOffset At, BootSlowItem Item)> items)
    {
        // There is one list per boot, in the input order, so byBoot indices match boots.
        var byBoot = boots.Select(_ => new List<BootSlowItem>()).ToList();

        foreach (var (at, item) in items)
        {
            var best = -1;
            var gap = TimeSpan.MaxValue;
            for (var i = 0; i < boots.Count; i++)
            {
                var d = (boots[i].Started - at).Duration();
                // The gap must be strictly smaller to replace the current best. On equal distance
                // the earlier boot in the list wins. Items can come before or after the boot time.
                if (d <= GroupWindow && d < gap)
                {
                    best = i;
                    gap = d;
                }
            }

            if (best >= 0)
            {
                byBoot[best].Add(item);
            }
        }

        return boots
            .Select((b, i) => b.Boot with { SlowItems = byBoot[i].OrderByDescending(x => x.DelayMs).Take(MaxItemsPerBoot).ToList() })
            .OrderBy(b => b.Started)
            .ToList();
    }

    // A millisecond count as a person reads it: "15 s", "1 min 42 s". One decimal only under ten seconds,
    // where a tenth is the whole story; rounded before the minute arithmetic, so "3 min 60 s" can never be printed.
    public static string Duration(long ms)
    {
        if (ms < 0)
        {
            ms = 0;
        }

        if (ms < 10_000)
        {
            // Under 10 s one decimal is shown, in the current culture. 9960 ms rounds to "10 s"
            // here, not "10.0 s".
            return Math.Round(ms / 1000.0, 1).ToString("0.#", CultureInfo.CurrentCulture) + " s";
        }

        // Rounding to whole seconds comes first. For example, 119 600 ms becomes 120 s, which
        // gives "2 min", not "1 min 60 s".
        var total = (long)Math.Round(ms / 1000.0, MidpointRounding.AwayFromZero);
        if (total < 60)
        {
            return $"{total} s";
        }

        var minutes = total / 60;
        var seconds = total % 60;
        return seconds == 0 ? $"{minutes} min" : $"{minutes} min {seconds} s";
    }
}
