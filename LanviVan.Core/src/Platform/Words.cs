/*
 * Turns counts, lists, sentences, timestamps and remaining durations into short English phrases
 * for display. The methods are independent, except that TimeLeft uses Count for its hour phrase.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LanviVan.Core.Platform;

public static class Words
{
    /// <summary>
    /// Only exactly 1 takes the singular, so zero and negatives use the plural: Count(0, "file",
    /// "files") gives "0 files".
    /// </summary>
    public static string Count(long count, string one, string many)
        => $"{count} {(count == 1 ? one : many)}";

    public static string List(IReadOnlyList<string> items, int shown = 3)
    {
        ArgumentNullException.ThrowIfNull(items);
        // A limit below 1 is raised to 1, so at least one item is always named.
        shown = Math.Max(1, shown);

        // Five items with shown 3 give "a, b, c and 2 more". Three items give "a, b and c", two
        // give "a and b", and no serial comma is used.
        return items.Count switch
        {
            0 => string.Empty,
            1 => items[0],
            _ when items.Count > shown =>
                string.Join(", ", items.Take(shown)) + $" and {items.Count - shown} more",
            _ => string.Join(", ", items.Take(items.Count - 1)) + " and " + items[^1]
        };
    }

    public static string Sentence(string text)
    {
        var trimmed = (text ?? string.Empty).TrimEnd();
        // Null or blank input gives an empty string, and trailing whitespace is removed before the
        // end punctuation is checked.
        return trimmed.Length == 0 || trimmed[^1] is '.' or '!' or '?' ? trimmed : trimmed + ".";
    }

    /// <summary>
    /// Both values are converted to local time, so Today and Yesterday follow the local calendar
    /// day.
    /// </summary>
    public static string When(DateTimeOffset when, DateTimeOffset now, CultureInfo culture = null)
    {
        culture ??= CultureInfo.CurrentCulture;
        var local = when.ToLocalTime();
        var today = now.ToLocalTime().Date;
        var time = local.ToString("t", culture);

        if (local.Date == today)
            return "Today, " + time;
        if (local.Date == today.AddDays(-1))
            return "Yesterday, " + time;

        // Shortens full month names in the culture's month-day pattern, so under en-US "March 5"
        // becomes "Mar 5". The year is added only when it differs from now's year.
        var day = local.ToString(culture.DateTimeFormat.MonthDayPattern.Replace("MMMM", "MMM"), culture);
        if (local.Year != today.Year)
            day += " " + local.ToString("yyyy", culture);
        return day + ", " + time;
    }

    public static string TimeLeft(TimeSpan remaining)
    {
        // Negative spans clamp to zero and so read "A few seconds left".
        var seconds = Math.Max(0, remaining.TotalSeconds);
        if (seconds <= 10)
            return "A few seconds left";
        // Rounds up to a multiple of 5: 12 seconds gives "About 15 seconds left", and 50.1 gives
        // 55.
        if (seconds < 55)
            return $"About {(int)(Math.Ceiling(seconds / 5) * 5)} seconds left";
        if (seconds < 90)
            return "About a minute left";

        // Rounds half away from zero, so 150 seconds gives 3 minutes. From 3570 seconds up, the
        // result rounds to 60 and moves to the hour branch.
        var minutes = (int)Math.Round(seconds / 60, MidpointRounding.AwayFromZero);
        if (minutes < 60)
            return $"About {minutes} {(minutes == 1 ? "minute" : "minutes")} left";

        // Rounds to the nearest 5 minutes. 5000 seconds becomes 85 minutes, "About 1 hour 25
        // minutes left", and 3570 seconds becomes 60 minutes, "About 1 hour left".
        var totalMinutes = (int)(Math.Round(seconds / 300, MidpointRounding.AwayFromZero) * 5);
        var hours = totalMinutes / 60;
        var remainder = totalMinutes % 60;
        var text = Count(hours, "hour", "hours");
        return remainder == 0 ? $"About {text} left" : $"About {text} {remainder} minutes left";
    }
}
