using System.Globalization;

namespace LanviVan.Core.Background;

/// <summary>
/// Working out when an Autopilot run is meant to be, from the day and time it was set to.
/// </summary>
/// <remarks>
/// Autopilot works the answer out itself from what it stored, rather than asking the scheduler.
/// </remarks>
public static class AutopilotSchedule
{
    /// <summary>The last time the schedule was supposed to come round, ending at <paramref name="now" />.</summary>
    /// <remarks>
    /// The wanted day and time in the current week, or a week earlier when that is still later than
    /// <paramref name="now" />.
    /// </remarks>
    public static DateTime MostRecentSlot(DateTime now, DayOfWeek day, TimeOnly time)
    {
        // Can be negative. Adding 7 and taking % 7 gives 0 to 6 days back: now on Monday (1) for a
        // Friday (5) slot gives (1-5+7)%7 = 3.
        var slot = now.DayOfWeek - day;
        var date = now.Date.AddDays(-((slot + 7) % 7)) + time.ToTimeSpan();

        // Pulling the wanted day and time back to this week's date can land it after "now" (a Tuesday at
        // 8am for a Tuesday-at-9am slot), in which case last week's.
        return date > now ? date.AddDays(-7) : date;
    }

    /// <summary>When the next run falls, which is what Settings can show.</summary>
    public static DateTime NextSlot(DateTime now, DayOfWeek day, TimeOnly time)
    {
        // A week after the most recent slot, so it is always later than now, including when now
        // falls exactly on a slot.
        return MostRecentSlot(now, day, time).AddDays(7);
    }

    /// <summary>Whether a run is owed.</summary>
    /// <remarks>
    /// Due means the most recent scheduled slot has arrived and nothing has run since it. "Nothing has run
    /// since" is tested against the later of the last completed run and the moment Autopilot was switched on.
    /// </remarks>
    public static bool IsDue(
        DateTime now, DateTime? lastCompleted, DateTime turnedOn, DayOfWeek day, TimeOnly time)
    {
        var slot = MostRecentSlot(now, day, time);
        // A null lastCompleted is ignored by Max, so a run that has never completed is measured
        // from switch-on alone.
        var since = new[] { lastCompleted, turnedOn }.Max();

        // Strictly after the last run or switch-on, and not in the future.
        return slot > since && slot <= now;
    }

    /// <summary>What the UI shows for the schedule, in words Settings can put next to the other on/off lines.</summary>
    public static string Describe(DayOfWeek day, TimeOnly time)
    {
        var culture = CultureInfo.CurrentCulture;
        // The day name and time follow the current culture, but "s at " is fixed English text.
        return culture.DateTimeFormat.GetDayName(day) + "s at " + time.ToString("t", culture);
    }
}
