using System.Xml;
using System.Xml.Linq;
using static LanviVan.Core.DeepStartup.AutorunRules;

namespace LanviVan.Core.DeepStartup;

/// <summary>What a scheduled task does when it runs.</summary>
/// <remarks>
/// Three because they are very different amounts of trouble. A launched program can intercept
/// the browser; a COM server is one a program loads into itself, so it can change a browser
/// without being ``set'' anywhere; an item we could not read must never be waved through.
/// </remarks>
public enum TaskActionKind
{
    /// <summary>Runs a program or script.</summary>
    LaunchProgram,
    /// <summary>Names a COM object, which the scheduler loads.</summary>
    ComObject,
    /// <summary>Something we do not recognise. Treated as suspicious, never as safe.</summary>
    Other
}

/// <summary>One thing a scheduled task is set to do.</summary>
/// <remarks>
/// This is the raw account. Turning it into a verdict is a judgement, and judgement lives in
/// AutorunRules, not buried in a parser.
/// </remarks>
public sealed record TaskAction(
    TaskActionKind Kind,
    string? Command,
    string? Arguments,
    string? ClassId,
    string? WorkingDirectory = null);

/// <summary>Does a task start with the computer, or stay out of the way?</summary>
/// <remarks>
/// A task that runs at sign-in or at startup starts with Windows. One with a trigger every twenty
/// minutes counts too, because it keeps a program resident that no startup list will ever mention.
/// </remarks>
public sealed record TaskStartTriggers(bool AtSignIn, bool AtStartup, TimeSpan? ShortestRepeat)
{
    /// <summary>Nothing starts with Windows.</summary>
    public static readonly TaskStartTriggers None = new(AtSignIn: false, AtStartup: false, ShortestRepeat: null);

    /// <summary>A repeating trigger that fires more often than this counts as keeping something running.</summary>
    public static readonly TimeSpan Often = TimeSpan.FromHours(1);

    /// <summary>True when the task keeps repeating often enough to keep something loaded.</summary>
    public bool RepeatsOften => ShortestRepeat is { } interval && interval < Often;

    /// <summary>True when the task starts with Windows at all.</summary>
    public bool StartsWithWindows => AtSignIn || AtStartup || RepeatsOften;
}

/// <summary>A parsed scheduled task: who it belongs to, who runs it, and what it does.</summary>
/// <remarks>
/// Parsed from TASK_XML, which Task Scheduler 2.0 returns directly, so nothing here screen-scrapes
/// a localised list.
/// </remarks>
public sealed record TaskDefinitionInfo(
    string? Author,
    string? RunAs,
    bool HighestPrivileges,
    bool Hidden,
    IReadOnlyList<string> Triggers,
    IReadOnlyList<TaskAction> Actions);

/// <summary>Reads the task definition Windows already works out for every scheduled task.</summary>
/// <remarks>
/// Task Scheduler's XML is parsed rather than shelling out to schtasks: the XML is locale-neutral,
/// and it is what the scheduler itself acts on. Parse returns null for missing or unparseable XML,
/// so callers decide what "could not read" should mean rather than this defaulting to either side.
/// </remarks>
public static class TaskXml
{
    /// <summary>
    /// Parses a task's definition.
    /// </summary>
    /// <param name="xml">The task's TASK_XML.</param>
    /// <returns>The definition, or null when the XML is missing or will not parse.</returns>
    public static TaskDefinitionInfo? Parse(string xml)
    {
        // Empty or whitespace-only input returns null before XmlReader is created, so it is never
        // reported as a parse error.
        if (string.IsNullOrWhiteSpace(xml))
        {
            return null;
        }

        XElement? root;
        try
        {
            // Prohibiting DTDs makes any DOCTYPE throw an XmlException, which the catch below
            // turns into null, and the null resolver means no external entity is ever fetched.
            using var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            });
            root = XDocument.Load(reader).Root;
        }
        catch (XmlException)
        {
            return null;
        }

        // A document with no root element is treated the same as unparseable XML.
        if (root is null)
        {
            return null;
        }

        string? author = Child(Child(root, "RegistrationInfo"), "Author")?.Value.Trim();

        XElement? principal = Child(Child(root, "Principals"), "Principal");
        // UserId wins when both are present, and GroupId is used only when there is no UserId.
        // Both are passed untrimmed into AccountName.
        string? runAs = Child(principal, "UserId")?.Value ?? Child(principal, "GroupId")?.Value;
        bool elevated = string.Equals(Child(principal, "RunLevel")?.Value.Trim(), "HighestAvailable",
            StringComparison.OrdinalIgnoreCase);
        bool hidden = string.Equals(Child(Child(root, "Settings"), "Hidden")?.Value.Trim(), "true",
            StringComparison.OrdinalIgnoreCase);

        var triggers = new List<string>();
        foreach (XElement trigger in Children(Child(root, "Triggers")))
        {
            string words = TriggerWords(trigger);
            // Disabled triggers are still listed, just marked, so a hidden but switched-off
            // sign-in trigger stays visible in the report.
            string wording = string.Equals(Child(trigger, "Enabled")?.Value.Trim(), "false",
                StringComparison.OrdinalIgnoreCase) ? words + " (off)" : words;
            // Duplicates are dropped ignoring case, so two logon triggers give one "at sign-in",
            // while an enabled and a disabled one give two entries.
            if (!triggers.Contains(wording, StringComparer.OrdinalIgnoreCase))
            {
                triggers.Add(wording);
            }
        }

        var actions = new List<TaskAction>();
        foreach (XElement action in Children(Child(root, "Actions")))
        {
            switch (action.Name.LocalName)
            {
                case "Exec":
                    actions.Add(new TaskAction(TaskActionKind.LaunchProgram,
                        Command: Child(action, "Command")?.Value.Trim(),
                        Arguments: Child(action, "Arguments")?.Value.Trim(),
                        ClassId: null,
                        WorkingDirectory: Child(action, "WorkingDirectory")?.Value.Trim()));
                    break;
                case "ComHandler":
                    actions.Add(new TaskAction(TaskActionKind.ComObject, Command: null,
                        Arguments: Child(action, "Data")?.Value.Trim(),
                        ClassId: Child(action, "ClassId")?.Value.Trim()));
                    break;
                default:
                    // An unrecognised action is kept as Other rather than skipped, so the count of
                    // actions never understates what the task does.
                    actions.Add(new TaskAction(TaskActionKind.Other, null, null, null));
                    break;
            }
        }

        // A blank or whitespace-only author becomes null, the same as no Author element at all.
        return new TaskDefinitionInfo(
            string.IsNullOrWhiteSpace(author) ? null : author,
            RunAs: AccountName(runAs),
            HighestPrivileges: elevated,
            Hidden: hidden,
            triggers,
            actions);
    }

    /// <summary>
    /// Reads whether a task is set to start with Windows and how often it otherwise fires.
    /// </summary>
    public static TaskStartTriggers StartTriggers(string xml)
    {
        // Unreadable XML reports no start triggers rather than failing.
        XElement? root = Load(xml);
        if (root is null)
        {
            return TaskStartTriggers.None;
        }

        var atSignIn = false;
        var atStartup = false;
        // The shortest interval, not the first one found: a task with a daily launch and a
        // five-minute poll is the one that keeps something resident.
        TimeSpan? shortestRepeat = null;

        foreach (XElement trigger in Children(Child(root, "Triggers")))
        {
            // Unlike Parse, a disabled trigger contributes nothing here, so switching off every
            // trigger makes the task not start with Windows.
            if (string.Equals(Child(trigger, "Enabled")?.Value.Trim(), "false",
                    StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (trigger.Name.LocalName == "LogonTrigger")
            {
                atSignIn = true;
            }

            if (trigger.Name.LocalName == "BootTrigger")
            {
                atStartup = true;
            }

            string? interval = Child(Child(trigger, "Repetition"), "Interval")?.Value.Trim();
            if (string.IsNullOrEmpty(interval))
            {
                continue;
            }

            try
            {
                // Intervals are ISO 8601 durations. For example "PT5M" is five minutes, which is
                // below Often (one hour), so RepeatsOften is true, while "PT1H" is not below it
                // and does not count.
                TimeSpan every = XmlConvert.ToTimeSpan(interval);
                // Zero or negative intervals are skipped so they can never become the shortest
                // repeat.
                if (every > TimeSpan.Zero
                    && (shortestRepeat is null || every < shortestRepeat))
                {
                    shortestRepeat = every;
                }
            }
            catch (FormatException)
            {
                // An interval we cannot read is left out rather than guessed at.
            }
        }

        return new TaskStartTriggers(atSignIn, atStartup, shortestRepeat);
    }

    /// <summary>Removes the Enabled flag from a task's XML, so turning a task on or off does not count as a change.</summary>
    /// <remarks>
    /// Unparseable XML is returned trimmed and otherwise as it is. Returning null would hand a
    /// caller's XML comparison a different shape of input and can throw inside it instead.
    /// </remarks>
    public static string WithoutEnabledFlag(string xml)
    {
        XElement? root = Load(xml);
        if (root is null)
        {
            // A null input becomes an empty string, so callers always get a non-null string.
            return (xml ?? string.Empty).Trim();
        }

        // Only the task-level flag under Settings is removed. Enabled inside a trigger is left, so
        // switching one trigger off still shows as a change.
        Child(Child(root, "Settings"), "Enabled")?.Remove();
        // Whitespace between elements is layout, not definition. Leaving it in would compare
        // two tasks that differ only in indentation as ordinary edits forever.
        root.DescendantNodes().OfType<XText>()
            .Where(t => t is not XCData && string.IsNullOrWhiteSpace(t.Value))
            .ToList()
            .ForEach(t => t.Remove());
        // DisableFormatting stops ToString from adding indentation back after the whitespace was
        // stripped.
        return root.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Reads who a task is registered to run as and the Task Scheduler logon type,
    /// for writing it back with Register-ScheduledTask.
    /// </summary>
    /// <remarks>
    /// Numeric values match the logon types Register-ScheduledTask accepts: Password=1, S4U=2,
    /// Interactive=3, Group=4, ServiceAccount=5, InteractiveOrPassword=6.
    /// </remarks>
    public static (string? RunAs, int LogonType) RegistrationLogon(string xml)
    {
        // Load may return null. Child passes null through, so unreadable XML yields (null, 3): no
        // account, and interactive logon.
        XElement? root = Load(xml);
        XElement? principal = Child(
            Child(root, "Principals"), "Principal");

        // The UserId goes back exactly as it came out of the task.
        string? runAs = Child(principal, "UserId")?.Value.Trim();
        // A group principal maps to logon type Group.
        string? groupId = Child(principal, "GroupId")?.Value.Trim();
        // A group principal returns type 4 regardless of any UserId or authored LogonType.
        if (!string.IsNullOrEmpty(groupId))
        {
            return (groupId, LogonType: 4);
        }
        string? authoredLogonType = Child(principal, "LogonType")?.Value.Trim();

        // Matching is exact and case-sensitive. Any other spelling falls through to the default,
        // as a missing value does.
        int logonType = authoredLogonType switch
        {
            "Password" => 1,
            "S4U" => 2,
            "InteractiveToken" => 3,
            "Group" => 4,
            "ServiceAccount" => 5,
            "InteractiveTokenOrPassword" => 6,
            // No logon type given: the built-in service accounts run as a service account,
            // everyone else interactively.
            _ => IsServiceAccount(runAs) ? 5 : 3
        };

        return (string.IsNullOrEmpty(runAs) ? null : runAs, logonType);
    }

    private static bool IsServiceAccount(string? user)
    {
        // The well-known SIDs are matched exactly. Names are matched by suffix, so
        // domain-qualified forms such as one prefixed "NT AUTHORITY\" also count.
        return user is not null && (
            user.Equals("S-1-5-18", StringComparison.OrdinalIgnoreCase)
            || user.Equals("S-1-5-19", StringComparison.OrdinalIgnoreCase)
            || user.Equals("S-1-5-20", StringComparison.OrdinalIgnoreCase)
            || user.EndsWith("SYSTEM", StringComparison.OrdinalIgnoreCase)
            || user.EndsWith("LOCAL SERVICE", StringComparison.OrdinalIgnoreCase)
            || user.EndsWith("NETWORK SERVICE", StringComparison.OrdinalIgnoreCase));
    }

    private static XElement? Load(string xml)
    {
        if (string.IsNullOrWhiteSpace(xml))
        {
            return null;
        }

        try
        {
            // Same reader settings as Parse, so both entry points accept and reject exactly the
            // same input.
            using var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            });
            return XDocument.Load(reader).Root;
        }
        catch (XmlException)
        {
            return null;
        }
    }

    internal static string TriggerWords(XElement trigger)
    {
        // The wording depends only on the element's local name. Any trigger type not listed gets
        // the generic wording rather than being dropped.
        return trigger.Name.LocalName switch
        {
            "LogonTrigger" => "at sign-in",
            "BootTrigger" => "at startup",
            "IdleTrigger" => "when the computer is idle",
            "TimeTrigger" => "at a set time",
            "CalendarTrigger" => "on a schedule",
            "EventTrigger" => "when an event is logged",
            "RegistrationTrigger" => "when the task is created or changed",
            "SessionStateChangeTrigger" => "when a session is locked, unlocked or connected",
            "WnfStateChangeTrigger" => "when Windows changes state",
            _ => "on a trigger Task Scheduler does not describe"
        };
    }

    /// <summary>
    /// Matching is by local name only, so the task namespace, or its absence, does not matter. Only
    /// the first matching child is returned.
    /// </summary>
    private static XElement? Child(XElement? parent, string localName)
    {
        if (parent is null)
        {
            return null;
        }

        foreach (XElement element in parent.Elements())
        {
            if (element.Name.LocalName == localName)
            {
                return element;
            }
        }

        return null;
    }

    /// <summary>
    /// A missing parent gives an empty sequence, so loops over absent Triggers or Actions run zero
    /// times.
    /// </summary>
    private static IEnumerable<XElement> Children(XElement? parent)
    {
        return parent is null ? Enumerable.Empty<XElement>() : parent.Elements();
    }
}
