using System.Globalization;
using LanviVan.Core.Abstractions;

namespace LanviVan.Core.Boot;

// Turns a startup-time reading into plain findings. The single reading supplies the firmware and Fast Startup lines;
// the reading combined with the recorded history supplies everything else. Dates and durations go through the
// culture's own formatter, and the advisor takes "now" as a parameter.
public static class BootTimeAdvisor
{
    // The window for the recent-boot list and for reasoning from "usually".
    public const int RecentShown = 10;

    // The single headline summary, e.g. "Typical startup: about 1 min 42 s." It reasons from the same boots as Build.
    // When there are no boots, times.Problem is the plain answer.
    public static string Summarise(BootTimes times, StartupHistory? history = null)
    {
        // Throws on a null reading; a missing history is allowed and means the reading is reasoned
        // from on its own.
        ArgumentNullException.ThrowIfNull(times);
        // Reasons from the same boots as Build, so the headline and the findings always agree.
        var boots = Combined(times, history);
        return boots.Count == 0 ? (times.Problem ?? StartupHistoryWording.Summary(null, 0))
            : StartupHistoryWording.Summary(BootTimeRules.Typical(boots), boots.Count);
    }

    // The boots the advisor reasons from: the recorded history merged with the reading when there is a history, else
    // the reading on its own.
    public static IReadOnlyList<BootRecord> Combined(BootTimes times, StartupHistory? history)
    {
        ArgumentNullException.ThrowIfNull(times);
        // Merging with a history that has no last-looked time stamps it with the current clock
        // instead. Only the merged record is used here; the added count is dropped.
        return history is { Boots.Count: > 0 }
            ? BootTimeRules.Usable(history.Merge(times.Boots, history.LastLooked ?? DateTimeOffset.Now).Item1.Boots)
            : BootTimeRules.Usable(times.Boots);
    }

    /// <summary>
    /// Builds the findings in display order: headline times, power lines, slow items, recent
    /// startups, then the record and months. The power lines appear even when no boot was measured.
    /// </summary>
    public static IReadOnlyList<Finding> Build(BootTimes times, StartupHistory? history, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(times);
        var findings = new List<Finding>();
        var boots = Combined(times, history);

        // With no measured boot there is nothing to take a median of, so a single explanatory line
        // stands in for the times.
        if (boots.Count == 0)
        {
            findings.Add(new Finding
            {
                Label = "Startup times",
                Value = times.Problem
                    ?? "Windows did not record startup times on this PC. The Diagnostic Policy Service may be turned off.",
                Group = "Startup time",
            });
            AddPower(findings, times);
            return findings;
        }

        // Not null here, because boots holds at least one usable boot.
        var typical = BootTimeRules.Typical(boots);
        findings.Add(new Finding
        {
            Label = "Typical startup",
            Value = "About " + BootTimeRules.Duration(typical.TotalMs),
            Note = $"The middle of the last {Math.Min(boots.Count, RecentShown)} measured startups.",
            Group = "Startup time",
            Detail = $"Median of Diagnostics-Performance event 100 BootTime over the last {Math.Min(boots.Count, RecentShown)} startups.",
        });
        findings.Add(new Finding
        {
            Label = "Windows itself",
            Value = "About " + BootTimeRules.Duration(typical.MainPathMs),
            Note = "Until the desktop or the sign-in screen.",
            Group = "Startup time",
            Detail = "MainPathBootTime.",
        });
        findings.Add(new Finding
        {
            Label = "After you sign in",
            Value = "About " + BootTimeRules.Duration(typical.PostBootMs),
            Note = "Until the PC is ready to use: programs that start with Windows run here.",
            Group = "Startup time",
            Detail = "BootPostBootTime (until the PC is 80 percent idle).",
        });
        // Power lines come after the three headline times and before the slow items.
        AddPower(findings, times);

        // Which programs, services and drivers slowed startup down, taken from the last thirty startups.
        var spread = boots.TakeLast(Math.Max(RecentShown, 30)).ToList();
        // The spread covers up to 30 boots, while the median covers only the last 10. A rarely
        // slow item can therefore still rank.
        foreach (var slow in BootTimeRules.TopSlowItems(spread))
        {
            var step = StartupHistoryWording.NextStep(slow.Kind);
            findings.Add(new Finding
            {
                Label = $"{StartupHistoryWording.KindLabel(slow.Kind)}: {slow.Name}",
                Value = StartupHistoryWording.SlowItemValue(slow),
                Note = step.Text,
                Group = "What slowed startup down",
                Detail = $"Diagnostics-Performance event {((int)slow.Kind == 0 ? "104 to 108" : ((int)slow.Kind).ToString(CultureInfo.InvariantCulture))}, "
                    + $"seen in {slow.Times} of the last {spread.Count} startups."
                    + (step.ModuleId is null ? string.Empty : $" Handled by {step.ModuleId}."),
            });
        }

        // Newest first, at most RecentShown rows. For example, 25 boots give the last 10, shown
        // from the latest back.
        var recent = boots.TakeLast(RecentShown).Reverse();
        foreach (var boot in recent)
        {
            findings.Add(new Finding
            {
                Label = boot.Started.LocalDateTime.ToString("g", CultureInfo.CurrentCulture),
                Value = BootTimeRules.Duration(boot.TotalMs),
                Note = boot.WindowsSaidSlower ? "Windows noted this one as slower than usual." : null,
                Group = "Recent startups",
                Detail = $"Windows {BootTimeRules.Duration(boot.MainPathMs)}, after sign-in {BootTimeRules.Duration(boot.PostBootMs)}.",
            });
        }

        // The record this PC keeps, in one short line, followed by one line per month over the last year.
        if (history is { Boots.Count: > 0 })
        {
            findings.Add(new Finding
            {
                Label = "Recorded",
                Value = StartupHistoryWording.RecordLine(history, now),
                Note = "Recorded by Startup Time History. The record stays on this PC.",
                Group = "Startup history",
            });

            // The months come from the stored history alone, not the merged reading. Boots just
            // read but not yet saved are left out.
            foreach (var month in Months(history.Boots, now))
            {
                findings.Add(month);
            }
        }

        return findings;
    }

    // One line per month over the year: "July 2026 - About 1 min 40 s. Typical of 42 startups."
    internal static IEnumerable<Finding> Months(IReadOnlyList<BootRecord> boots, DateTimeOffset now) =>
        BootTimeRules.Usable(boots)
            .Where(b => b.Started > now.AddMonths(-12))
            .GroupBy(b => new DateTime(b.Started.LocalDateTime.Year, b.Started.LocalDateTime.Month, 1))
            .OrderByDescending(g => g.Key)
            .Select(g => new Finding
            {
                Label = g.Key.ToString("MMMM yyyy", CultureInfo.CurrentCulture),
                Value = "About " + BootTimeRules.Duration(BootTimeRules.Median(g.Select(b => b.TotalMs))),
                Note = $"Typical of {g.Count()} {(g.Count() == 1 ? "startup" : "startups")}.",
                Group = "Startup history",
            });

    private static void AddPower(List<Finding> findings, BootTimes times)
    {
        // 15 s or less says nothing. A missing value
        // is skipped too.
        if (times.FirmwareMs is { } fw && fw > BootTimeRules.SlowFirmwareMs)
        {
            findings.Add(new Finding
            {
                Label = "Before Windows starts",
                Value = "About " + BootTimeRules.Duration(fw),
                Note = "This is the time before Windows starts, set by the PC's firmware. Network boot or extra drives in the boot list can add to it.",
                Group = "Startup time",
                Detail = @"FwPOSTTime under HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Power.",
            });
        }

        // A null value means unknown and shows nothing, the same as off.
        if (times.FastStartupOn == true)
        {
            findings.Add(new Finding
            {
                Label = "Fast Startup",
                Value = "On",
                Note = "Fast Startup is on. Shut down and then turning the PC on is quicker, but Windows does not always "
                    + "measure it. Restart gives a full, measured startup.",
                Group = "Startup time",
                Detail = "HiberbootEnabled = 1.",
            });
        }
    }
}
