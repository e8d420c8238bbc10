/*
 * Holds the user-facing strings for the startup-time feature and its check tool. Small formatters
 * turn history records, slow-item summaries and slowdown verdicts into sentences. Durations are
 * formatted by BootTimeRules.Duration and counts by Words.Count, so number wording is handled
 * there rather than here.
 */
using System;
using System.Globalization;
using System.Linq;
using LanviVan.Core.Platform;

namespace LanviVan.Core.Boot;

/// <summary>Words for Startup Time History. The module and the tool must not drift apart.</summary>
public static class StartupHistoryWording
{
    public const string ToolName = "Startup Time Check";
    public const string ToolDescription =
        "Shows how long this PC takes to start, as Windows measured it, and what slowed it down most often. It only looks.";

    public const string FastStartupNote =
        "Fast Startup is on. Shut down and then turning the PC on is quicker, but Windows does not always measure it. Restart gives a full, measured startup.";

    public const string FirmwareNote =
        "This is the time before Windows starts, set by the PC's firmware. Network boot or extra drives in the boot list can add to it.";

    public const string FeatureName = "Startup Time History";
    public const string AlertKind = "startup-slower";

    public const string WhatItDoes =
        "Keeps a record of every startup on this PC and tells you once when startup becomes clearly slower, with what probably caused it. The record stays on this PC, and the Startup Time Check shows it.";
    public const string OffText = "Off. Turn it on to keep a record of how long each startup takes.";
    public const string OnText = "Records each startup a few minutes after you sign in. Nothing on the PC is changed.";

    public const string AlertSwitchLabel = "Tell me when startup gets slower";

    public const string AlertSwitchNote = "Only for a lasting change, never for one slow startup.";
    public const string AlertTitle = "Startup is getting slower";

    public const string HistoryGroup = "Startup history";
    public const string RecentGroup = "Recent startups";
    public const string SlowItemsGroup = "What slowed startup down";
    public const string TimesGroup = "Startup time";
    public const string KeptNote = "Recorded by Startup Time History. The record stays on this PC.";

    /// <summary>
    /// Maps a slow item's kind to advice and, where a tool exists, that tool's module id. Service
    /// gets a null id because no tool is linked. Any kind not listed falls to the Windows-work
    /// advice.
    /// </summary>
    public static BootNextStep NextStep(BootSlowKind kind) => kind switch
    {
        BootSlowKind.Application =>
            new("startup-manager",
                "If you do not need it as soon as Windows starts, turn it off in Startup Programs."),
        BootSlowKind.Service =>
            new(null,
                "This is a background service. If you no longer use the program it belongs to, remove it in Settings, Apps."),
        BootSlowKind.Driver =>
            new("driver-updates",
                "Check for a newer driver in Driver and firmware updates, which uses Windows Update."),
        BootSlowKind.Device =>
            new("driver-updates",
                "Unplug devices you do not use at startup, or check for a newer driver in Driver and firmware updates."),
        _ => new(null,
            "This is Windows' own startup work. It often settles once updates finish. Restart once and check again."),
    };

    /// <summary>
    /// Uses the same arms as NextStep, so any kind labelled Windows here is the kind that receives
    /// the Windows-work advice there.
    /// </summary>
    public static string KindLabel(BootSlowKind kind) => kind switch
    {
        BootSlowKind.Application => "Program",
        BootSlowKind.Service => "Service",
        BootSlowKind.Driver => "Driver",
        BootSlowKind.Device => "Device",
        _ => "Windows",
    };

    /// <summary>
    /// The count shown is capped at 10, so 37 measured startups are worded as 10. A null typical
    /// picks the not-yet-recorded sentence whatever measured holds.
    /// </summary>
    public static string Summary(BootRecord? typical, int measured) =>
        typical is not null
            ? $"Startup typically takes about {BootTimeRules.Duration(typical.TotalMs)} ({Words.Count(Math.Min(measured, 10), "startup", "startups")} measured)."
            : "Windows has not recorded any startup times yet.";

    /// <summary>
    /// Pairs the number of startups the item slowed with its average delay, both worded by the
    /// shared helpers.
    /// </summary>
    public static string SlowItemValue(BootSlowSummary s)
        => $"{Words.Count(s.Times, "startup", "startups")}, about {BootTimeRules.Duration(s.AverageDelayMs)} slower each time";

    /// <summary>
    /// The count 5 is fixed text and is not taken from the verdict. For example, RecentMs 90000 and
    /// EarlierMs 45000 give the two durations. The cause sentence is added only when LikelyCause is
    /// set, and the pointer to Review always closes the text.
    /// </summary>
    public static string AlertDetail(SlowdownVerdict verdict)
    {
        ArgumentNullException.ThrowIfNull(verdict);
        var text = $"Your last 5 startups took about {BootTimeRules.Duration(verdict.RecentMs)} each, " +
                   $"up from about {BootTimeRules.Duration(verdict.EarlierMs)} before.";
        if (verdict.LikelyCause is { } cause)
            text += $" {cause.Name} slowed {cause.Times} of them.";
        return text + " Review shows what slows startup down and what to do about it.";
    }

    /// <summary>
    /// With no boots, the last-looked time is mentioned only if LastLooked is set. Otherwise the
    /// line gives the count and the earliest start, found with Min so list order does not matter.
    /// That date is shown as a short local date in the current culture.
    /// </summary>
    public static string RecordLine(StartupHistory history, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(history);
        if (history.Boots.Count == 0)
            return history.LastLooked is { } time
                ? $"No startups recorded yet. Last looked {Words.When(time, now)}."
                : "No startups recorded yet.";
        var oldest = history.Boots.Min(b => b.Started);
        return $"{Words.Count(history.Boots.Count, "startup", "startups")} recorded, the oldest from " +
               $"{oldest.LocalDateTime.ToString("d", CultureInfo.CurrentCulture)}.";
    }
}
