using System.Xml.Linq;
using LanviVan.Core.Logging;
using LanviVan.Core.Licensing;

namespace LanviVan.Core.Background;

/// <summary>
/// What <c>\Brightfix\Background</c> should do.
/// </summary>
public sealed record BackgroundTaskOptions(
    // The .exe we are installed as. A portable copy is never scheduled at all.
    string ExePath,
    // The account the task runs as, and whose logon triggers it.
    string UserSid,
    string UserName,
    bool Autopilot,
    DayOfWeek AutopilotDay,
    TimeOnly AutopilotTime,
    bool Watchdog,
    bool StartupHistory = false);

/// <summary>
/// The scheduled task Brightfix keeps for Autopilot, Watchdog and Startup Time History.
/// </summary>
public static class BackgroundTaskDefinition
{
    public const string FolderPath = @"\Brightfix";
    public const string TaskName = "Background";
    public const string TaskPath = @"\Brightfix\Background";
    public const string Author = "Northwind Software Ltd";

    /// <summary>
    /// How often the Watchdog trigger repeats.
    /// </summary>
    public static readonly TimeSpan WatchdogInterval = TimeSpan.FromHours(6);

    /// <summary>
    /// How long the logon trigger waits after the user logs on.
    /// </summary>
    public static readonly TimeSpan LogonDelay = TimeSpan.FromMinutes(10);

    /// <summary>How long one run may take before Task Scheduler stops it.</summary>
    public static readonly TimeSpan TimeLimit = TimeSpan.FromHours(2);

    /// <summary>
    /// Task Scheduler only accepts this schema when every element sits in this namespace. Using it
    /// as the default on the root also makes elements print without a prefix, which WithMarker
    /// relies on.
    /// </summary>
    private static readonly XNamespace Ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";

    /// <summary>
    /// True if at least one feature is on. Sync and BuildXml both use this test to decide between
    /// keeping the task and removing it.
    /// </summary>
    public static bool IsNeeded(BackgroundTaskOptions options) =>
        options.Autopilot || options.Watchdog || options.StartupHistory;

    /// <summary>
    /// Throws when nothing is on: a task that can do nothing is worse than no task.
    /// </summary>
    public static string BuildXml(BackgroundTaskOptions options, DateTime nowLocal)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (!IsNeeded(options))
        {
            throw new ArgumentException(
                "Nothing to schedule: Autopilot, Watchdog and Startup Time History are all off.",
                nameof(options));
        }

        // The order of triggers is calendar, then time, then logon. Only the logon trigger is
        // always present.
        var triggers = new XElement(Ns + "Triggers");
        if (options.Autopilot)
        {
            // StartBoundary is the next Autopilot slot from now, so we never register a trigger
            // that is already in the past.
            var boundary = AutopilotSchedule.NextSlot(nowLocal, options.AutopilotDay, options.AutopilotTime);
            triggers.Add(new XElement(Ns + "CalendarTrigger",
                new XElement(Ns + "StartBoundary", Local(boundary)),
                new XElement(Ns + "Enabled", "true"),
                new XElement(Ns + "ScheduleByWeek",
                    new XElement(Ns + "DaysOfWeek",
                        new XElement(Ns + options.AutopilotDay.ToString())),
                    new XElement(Ns + "WeeksInterval", "1"))));
        }
        if (options.Watchdog)
        {
            triggers.Add(new XElement(Ns + "TimeTrigger",
                new XElement(Ns + "Repetition",
                    new XElement(Ns + "Interval", Duration(WatchdogInterval)),
                    new XElement(Ns + "StopAtDurationEnd", "false")),
                // The next full hour.
                new XElement(Ns + "StartBoundary", Local(nowLocal.Date.AddHours(nowLocal.Hour + 1))),
                new XElement(Ns + "Enabled", "true")));
        }
        // Every configuration gets the logon trigger, including the Autopilot-only one.
        triggers.Add(new XElement(Ns + "LogonTrigger",
            new XElement(Ns + "Enabled", "true"),
            new XElement(Ns + "UserId", options.UserSid),
            new XElement(Ns + "Delay", Duration(LogonDelay))));

        // The Principal id "Author" must match the Context attribute on Actions, or the action has
        // no account to run as.
        var task = new XElement(Ns + "Task",
            new XAttribute("version", "1.2"),
            new XElement(Ns + "RegistrationInfo",
                new XElement(Ns + "Author", Author),
                new XElement(Ns + "Description", Description(options)),
                new XElement(Ns + "URI", TaskPath)),
            triggers,
            new XElement(Ns + "Principals",
                new XElement(Ns + "Principal",
                    new XAttribute("id", "Author"),
                    new XElement(Ns + "UserId", options.UserSid),
                    new XElement(Ns + "LogonType", "InteractiveToken"),
                    new XElement(Ns + "RunLevel", "HighestAvailable"))),
            new XElement(Ns + "Settings",
                new XElement(Ns + "MultipleInstancesPolicy", "IgnoreNew"),
                new XElement(Ns + "DisallowStartIfOnBatteries", "false"),
                new XElement(Ns + "StopIfGoingOnBatteries", "false"),
                new XElement(Ns + "AllowHardTerminate", "true"),
                new XElement(Ns + "StartWhenAvailable", "true"),
                new XElement(Ns + "RunOnlyIfNetworkAvailable", "false"),
                new XElement(Ns + "IdleSettings",
                    new XElement(Ns + "StopOnIdleEnd", "false"),
                    new XElement(Ns + "RestartOnIdle", "false")),
                new XElement(Ns + "AllowStartOnDemand", "true"),
                new XElement(Ns + "Enabled", "true"),
                new XElement(Ns + "Hidden", "false"),
                new XElement(Ns + "RunOnlyIfIdle", "false"),
                new XElement(Ns + "WakeToRun", "false"),
                // An ISO 8601 duration.
                new XElement(Ns + "ExecutionTimeLimit", Duration(TimeLimit)),
                new XElement(Ns + "Priority", "7")),
            new XElement(Ns + "Actions",
                new XAttribute("Context", "Author"),
                new XElement(Ns + "Exec",
                    new XElement(Ns + "Command", options.ExePath),
                    new XElement(Ns + "Arguments", "--background all"))));

        // The output is indented. WithMarker searches this text for the literal close tag, so the
        // formatting must keep Description unprefixed.
        return new XDocument(task).ToString(SaveOptions.None);
    }

    /// <summary>
    /// Shown verbatim in Task Scheduler's General tab.
    /// </summary>
    public static string Description(BackgroundTaskOptions options)
    {
        var names = new List<string>();
        if (options.Autopilot) { names.Add("Autopilot"); }
        if (options.Watchdog) { names.Add("Watchdog"); }
        if (options.StartupHistory) { names.Add("Startup Time History"); }
        // A count of 0 only happens when this is called directly, because BuildXml throws first.
        // For example, three names read "Autopilot, Watchdog and Startup Time History".
        string list = names.Count switch
        {
            0 => "Watchdog",
            1 => names[0],
            _ => string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1],
        };

        // The marker is appended after this text when the task is registered, so the Description
        // shown in Task Scheduler ends with it.
        return $"Brightfix Plus: {list} for {options.UserName}. "
            + "Created by Brightfix; turn it off in Brightfix Settings. "
            + "Removed when Plus is turned off or Brightfix is uninstalled.";
    }

    /// <summary>
    /// No offset or "Z" is written, so Task Scheduler reads the boundary as local wall-clock time.
    /// </summary>
    private static string Local(DateTime value)
        => value.ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Via <see cref="System.Xml.XmlConvert.ToString(TimeSpan)"/>, not by hand.
    /// </summary>
    private static string Duration(TimeSpan value) => System.Xml.XmlConvert.ToString(value);
}
