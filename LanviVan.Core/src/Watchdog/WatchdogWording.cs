/*
 * Builds all the wording Watchdog shows: a title and detail for each kind of finding (startup
 * entries, browser and hosts changes, remote access tools, drive health, low space, crashes after
 * updates), a status line for each check, the run summary and the toast list. Each finding method
 * returns a (Title, Detail) pair and keeps no state; counts and lists of names go through Words.
 * Startup details end with the sentence "review it in <tool>.", and WithoutTechnicianTool swaps
 * that exact text for NoTechnicianToolHint, so the two must be worded alike. Keep drops blank,
 * unknown or switched-off background alerts and removes duplicates by kind, ignoring case, and
 * title. Notifications turns a list of alerts into toasts and never returns more than its max.
 */
using LanviVan.Core.Background;
using LanviVan.Core.DeepStartup;
using LanviVan.Core.Platform;
using LanviVan.Core.Technician;

namespace LanviVan.Core.Watchdog;

/// <summary>Turns what Watchdog found into the words it shows. Every string here is written for someone who has never opened a log file.</summary>
internal static class WatchdogWording
{
    /// <summary>
    /// Summary appends its missed-check note straight after FirstRun and NothingChanged, and that
    /// note begins with a space, so both of these must end with a full stop and no trailing space.
    /// </summary>
    public const string FirstRun = "Watchdog is now watching this PC. It will let you know if something important changes.";
    public const string NothingChanged = "Nothing important has changed.";
    public const string AlreadyRunning = "Watchdog is already checking this PC.";
    public const string NewerBaseline = "Watchdog's records were made by a newer version of Brightfix, so this version left them alone. Update Brightfix to keep watching.";
    public const string RestartedWatching = "Watchdog's records could not be read, so it has started watching this PC again.";
    public const string ManagedBrowser = "This PC is managed by an organisation, so browser settings are left to it.";
    /// <summary>
    /// Embedded in the remote-access details, where it sits between other sentences, so it must
    /// stay a complete sentence ending with a full stop.
    /// </summary>
    public const string ScamSentence = "If someone on the phone asked you to install this, it may be a scam. Do not let them back in.";

    /// <summary>What to suggest when that same detail is shown on a PC with no technician tools installed.</summary>
    public const string NoTechnicianToolHint = "remove the program it came with in Settings, Apps, or ask a technician to look at it.";

    /// <summary>
    /// Carries no full stop because every caller continues it, with ", then open…", ", and plan…"
    /// or " to be safe".
    /// </summary>
    private const string BackUp = "Back up your files now";

    /// <summary>What the button that opens the linked tool says.</summary>
    public const string ReviewButton = "Review";

    /// <summary>
    /// Unknown ids fall back to "Brightfix". WithoutTechnicianTool builds its search text from this
    /// name too, so renaming a tool here keeps both sides in step.
    /// </summary>
    public static string ToolName(string moduleId) => moduleId switch
    {
        "deep-startup" => "Everything That Starts",
        "browser-hijack" => "Browser Hijack Check",
        "scam-shield" => "Scam Shield",
        "memory-devices" => "Memory and Devices",
        "drive-health" => "Drive Health Details",
        "update-doctor" => "Update Doctor",
        "boot-check" => "Startup Time Check",
        "slow-pc-check" => "Why Is My PC Slow",
        "space-map" => "What's Taking Up Space",
        "startup-manager" => "Startup programs",
        _ => "Brightfix"
    };

    /// <summary>On a technician's computer a finding points at a tool the technician already has. On anyone else's it must point at Settings instead.</summary>
    public static string WithoutTechnicianTool(string detail, string moduleId)
        => (detail ?? string.Empty).Replace("review it in " + ToolName(moduleId) + '.', NoTechnicianToolHint, StringComparison.Ordinal);

    /// <summary>What the tile's button says.</summary>
    public static string ActionText(string moduleId) => moduleId == "space-map"
        ? "See what is taking up space"
        : "Open " + ToolName(moduleId);

    /// <summary>
    /// An unknown kind is returned as it stands, so a new check shows its raw kind in messages
    /// until it is added here.
    /// </summary>
    public static string CheckName(string kind) => kind switch
    {
        "startup" => "programs that start with Windows",
        "browser" => "browser settings",
        "remote-access" => "remote access programs",
        "drive-health" => "drive health",
        "low-space" => "free space",
        "crash-after-update" => "crashes after Windows updates",
        _ => kind
    };

    /// <summary>
    /// The browser guard must stay above the general Skipped arm, or managed browsers get the plain
    /// skip wording. Any other state lands in the last arm, where kind "low-space" with 0 alerts
    /// gives "Checked free space. Nothing new."
    /// </summary>
    public static string CheckMessage(string kind, WatchdogCheckState state, int alerts) => state switch
    {
        WatchdogCheckState.StartedWatching => "Now watching " + CheckName(kind) + '.',
        WatchdogCheckState.Disabled => "Not watching " + CheckName(kind) + ", as set in Settings.",
        WatchdogCheckState.Skipped when kind == "browser" => ManagedBrowser,
        WatchdogCheckState.Skipped => "Did not check " + CheckName(kind) + " on this PC.",
        WatchdogCheckState.CouldNotCheck => "Could not check " + CheckName(kind) + " this time. Watchdog will try again next time.",
        _ => alerts == 0 ? "Checked " + CheckName(kind) + ". Nothing new." : $"Checked {CheckName(kind)}. {Words.Count(alerts, "alert", "alerts")}."
    };

    /// <summary>
    /// Title is the toast heading; Lead opens the detail and is followed by ": name". Areas not
    /// listed get the generic startup wording.
    /// </summary>
    private static (string Title, string Lead) StartupLead(AutorunArea area) => area switch
    {
        AutorunArea.Service => ("A new service starts with Windows", "A new service now starts with Windows"),
        AutorunArea.ScheduledTask => ("A new scheduled task runs by itself", "A new scheduled task now runs by itself"),
        AutorunArea.SignIn => ("A new program starts when you sign in", "A new program now starts when you sign in"),
        AutorunArea.ProgramRedirect => ("A program is set to start in place of another", "A program is now set to start in place of another"),
        AutorunArea.DllInjection => ("A new file is loaded into every program", "A new file is now loaded into every program"),
        AutorunArea.WmiSubscription => ("A hidden task now runs on Windows events", "A hidden task now runs when chosen Windows events happen"),
        _ => ("A new program starts with Windows", "A new program now starts with Windows")
    };

    /// <summary>
    /// A "signed:" prefix is matched case-sensitively and stripped, so "signed:X" shows as "X". Any
    /// value not listed gets "publisher not known".
    /// </summary>
    public static string PublisherText(string signer) => signer switch
    {
        var s when s.StartsWith("signed:", StringComparison.Ordinal) => s["signed:".Length..],
        "package" => "a Store app",
        "unsigned" => "no publisher",
        "invalid" => "its signature does not check out",
        "missing" => "its file is missing",
        _ => "publisher not known"
    };

    /// <summary>
    /// Builds a detail such as "&lt;lead&gt;: &lt;name&gt; (&lt;publisher&gt;). &lt;first flag&gt;
    /// If you did not install it, review it in &lt;tool&gt;."
    /// </summary>
    public static (string Title, string Detail) StartupNew(StartupFact fact, string moduleId)
    {
        var (title, lead) = StartupLead(fact.Area);
        // Only the first flag's Detail is shown, with its own leading space; with no flags nothing
        // is added.
        var trust = fact.Flags.Count > 0 ? " " + fact.Flags[0].Detail : string.Empty;
        // The closing "review it in <tool>." must match exactly what WithoutTechnicianTool
        // searches for, ordinal and with the full stop, or non-technician PCs keep pointing at a
        // tool they do not have.
        return (title, $"{lead}: {fact.Name} ({PublisherText(fact.Signer)}).{trust} If you did not install it, review it in {ToolName(moduleId)}.");
    }

    /// <summary>A programme that was running through most of these checks and is now signed by someone else. That is not a new programme, so it has to be said as a change.</summary>
    public static (string Title, string Detail) StartupChanged(StartupFact fact, string moduleId)
    {
        // Only the "invalid" signer gets the broken-signature wording; any other signer is
        // described as no longer signed by its publisher.
        var broke = fact.Signer == "invalid" ? "has a signature that does not check out" : "is no longer signed by its publisher";
        return ("A program that starts with Windows was replaced",
            $"{fact.Name} still starts with Windows, but its file {broke}. Programs are not normally replaced like this. "
            + $"If you did not change it yourself, review it in {ToolName(moduleId)}.");
    }

    /// <summary>
    /// Fact.Shown holds whatever value is being reported, such as a search engine, start page,
    /// proxy address or hosts name, and is inserted as it stands.
    /// </summary>
    public static (string Title, string Detail) Browser(BrowserFact fact)
    {
        switch (fact.Change)
        {
            case BrowserChange.ForcedPolicy:
                return ("A setting was forced on " + fact.Browser,
                    $"Something has locked the {fact.Shown} in {fact.Browser}, so it cannot be changed in the browser's own settings. "
                    + "Browser hijackers do this. If you did not set this up, Browser Hijack Check can remove it.");

            case BrowserChange.SearchEngine:
                return (fact.Browser + " has a new search engine",
                    fact.Browser + " now searches with " + fact.Shown + ", which Brightfix does not recognise. Hijackers swap in their own search page to show you their adverts. If you did not choose it, open Browser Hijack Check.");

            case BrowserChange.StartPages:
                return (fact.Browser + " opens a different page",
                    fact.Browser + " now opens " + fact.Shown + " when it starts. That is fine if you chose it. If not, Browser Hijack Check shows how to put it back.");

            case BrowserChange.Proxy:
                return ("Your browsing now goes through a proxy",
                    "Your internet connection is now set to go through another server first (" + fact.Shown + "). Adware does this to watch or change the pages you see. If you did not set this up, and no VPN or filtering program needs it, open Browser Hijack Check.");

            case BrowserChange.ServiceProxy:
                return ("Windows now uses a proxy",
                    "Windows services such as Windows Update now go through another server first (" + fact.Shown + "). If you did not set this up, Browser Hijack Check explains it.");

            case BrowserChange.HostsMoved:
                return ("Windows now reads website addresses from a different place",
                    "Windows has been told to read its list of website addresses from a different folder. Malware does this to hide its changes. Browser Hijack Check shows where it points.");

            // Any change not listed above is reported as a one-entry hosts change.
            default:
                return Hosts([fact.Shown]);
        }
    }

    /// <summary>
    /// Words.List is given 3 here, as in DriveStatus, while Summary gives it 6 for missed checks.
    /// </summary>
    public static (string Title, string Detail) Hosts(IReadOnlyList<string> names) => (
        "The hosts file was changed",
        "A Windows file that decides where websites go now sends " + Words.List(names, 3) + " somewhere else. "
        + "This can block security sites or send you to fake copies of real ones. "
        + "If you did not make this change, Browser Hijack Check can remove these lines.");

    public static (string Title, string Detail) RemoteNew(RemoteAccessTool tool, bool warning)
    {
        // Without a warning the tool is treated as one people usually set up for themselves, so
        // the detail stays mild and leaves out ScamSentence.
        if (!warning)
        {
            return (tool.Product + " was added to this PC", tool.Product
                + " lets you reach this computer from another device, and people usually set it up for themselves. If you did not, open Scam Shield.");
        }

        // Running takes precedence: a tool that is both running and set to start with Windows only
        // mentions that it is running.
        var state = tool.Running ? ", and it is running now" : tool.StartsWithWindows ? ", and it starts with Windows" : string.Empty;
        // Tools flagged as usually managed by IT support name that, so the message does not read
        // as an accusation.
        var who = tool.UsuallyManagedIt ? "an IT support company" : "someone else";
        return ("A remote access program was installed: " + tool.Product,
            $"{tool.Product} lets {who} see and control this computer over the internet{state}. {ScamSentence} Scam Shield shows what to do next.");
    }

    public static (string Title, string Detail) RemoteRunning(RemoteAccessTool tool) => (
        tool.Product + " is running",
        $"{tool.Product} was already on this computer and is now running, so someone could connect to it. If you are not using it, "
        + $"close it. {ScamSentence} Scam Shield shows what to do next.");

    public static (string Title, string Detail) RemoteStartsWithWindows(RemoteAccessTool tool) => (
        tool.Product + " now starts with Windows",
        tool.Product + " was already on this computer and now starts by itself every time Windows starts. If you did not change this, check it in Scam Shield. "
        + ScamSentence);

    public static (string Title, string Detail) DriveStatus(DriveFact d)
    {
        // Falls back to generic wording when the drive gave no stable reasons.
        var detail = d.StableReasons.Count > 0 ? Words.List(d.StableReasons, 3) : "its health has got worse";
        // Only the BackUpNow verdict gets the urgent "may be failing" title; every other verdict
        // reads "needs attention".
        return d.StableVerdict == DriveVerdict.BackUpNow
            ? ("Back up now: " + d.Name + " may be failing", $"Your drive {d.Name} has changed: {detail}. {BackUp}, then open Memory and Devices for details.")
            : (d.Name + " needs attention", $"Your drive {d.Name} has changed: {detail}. {BackUp} to be safe, then open Memory and Devices for details.");
    }

    /// <summary>
    /// Wear at or above WatchdogRules.WearEnd picks the end-of-life wording; a null Wear does not
    /// match the pattern and takes the second branch.
    /// </summary>
    public static (string Title, string Detail) DriveWear(DriveFact d) => d.Wear is >= WatchdogRules.WearEnd
        ? (d.Name + " has reached the end of its rated life",
            $"Your drive {d.Name} has used up its rated life and could stop working without warning. {BackUp}, and plan to replace the drive.")
        : (d.Name + " is wearing out",
            $"Your drive {d.Name} has used {d.Wear?.ToString(System.Globalization.CultureInfo.CurrentCulture)}% of its rated life. {BackUp}, and plan to replace the drive.");

    public static (string Title, string Detail) DriveErrors(DriveFact d, long added) => (
        d.Name + " reported new errors",
        $"Your drive {d.Name} reported {Words.Count(added, "new error", "new errors")} it could not fix. {BackUp}, then open Memory and Devices for details.");

    /// <summary>
    /// The added minutes are capped at uint.MaxValue before the cast, so a very large count cannot
    /// wrap round to a small number.
    /// </summary>
    public static (string Title, string Detail) DriveHeat(DriveFact d, long addedMinutes) => (
        d.Name + " has been running too hot",
        $"Your drive {d.Name} has spent {DriveHealthRules.Minutes((uint)Math.Min(addedMinutes, uint.MaxValue))} more above its critical temperature. "
        + $"Heat wears drives out faster. {BackUp}, and check that the computer's vents are clear.");

    public static (string Title, string Detail) LowSpace(SpaceFact space, FreeSpaceLevel level)
    {
        // Only Critical gets "almost full"; every other level reads "getting full". The advice
        // always treats the drive as the system drive.
        var title = level == FreeSpaceLevel.Critical ? "Your Windows drive is almost full" : "Your Windows drive is getting full";
        var advice = DiskSpace.Explain(level, isSystemDrive: true);
        return (title, $"Only {ByteSize.Format(space.FreeBytes)} is free on drive {space.Drive}. {advice} What's Taking Up Space shows where the room went, "
            + "and Free up space shows what is safe to clear.");
    }

    public static (string Title, string Detail) CrashAfterUpdate(UpdateCrashFact update)
    {
        // With a Kb the detail reads "a Windows update (<Kb>) was installed"; without one the
        // parentheses are left out.
        var which = update.Kb is null ? string.Empty : " (" + update.Kb + ")";
        // Any blue screen switches to the wording that includes unexpected restarts.
        var crashes = update.BlueScreens > 0
            ? "crashed or restarted unexpectedly"
            : "stopped unexpectedly";

        // The install date is shown in local time as month and day only, with no year. The
        // two-week claim is fixed text; this method does not check it.
        return ("Crashes started after a Windows update",
            $"This computer has {crashes} {Words.Count(update.Crashes, "time", "times")} since a Windows update{which} was installed on {update.InstalledUtc.ToLocalTime().ToString("MMMM d", System.Globalization.CultureInfo.CurrentCulture)}, "
            + "and not once in the two weeks before it. Update Doctor can check the update and remove it if it is the cause.");
    }

    /// <summary>
    /// The missed-check note is added in every case. On a first run it follows the welcome even
    /// when there are alerts, because that branch returns before alerts are looked at.
    /// </summary>
    public static string Summary(bool firstRun, IReadOnlyList<WatchdogAlert> alerts, IReadOnlyList<WatchdogCheck> checks)
    {
        var missed = checks.Where(c => c.State == WatchdogCheckState.CouldNotCheck).Select(c => CheckName(c.Kind)).ToList();
        // Example: two missed checks give " Could not check <a and b> this time." with its leading
        // space.
        var missedNote = missed.Count == 0 ? string.Empty : " Could not check " + Words.List(missed, 6) + " this time.";
        if (firstRun)
        {
            return FirstRun + missedNote;
        }

        if (alerts.Count == 0)
        {
            return NothingChanged + missedNote;
        }

        // A single Warning among the alerts switches the whole headline to "need a look";
        // otherwise it only says things have changed.
        var headline = alerts.Count(a => a.Severity == WatchdogSeverity.Warning) > 0
            ? Words.Count(alerts.Count, "thing needs", "things need") + " a look."
            : Words.Count(alerts.Count, "thing has", "things have") + " changed.";
        return headline + missedNote;
    }

    /// <summary>Words the same thing two ways so a badge and a toast agree.</summary>
    public static string RunCount(int alerts) => alerts == 0 ? "nothing new" : Words.Count(alerts, "thing worth a look", "things worth a look");
    /// <summary>
    /// Same counts as RunCount, worded as a sentence of its own for the badge rather than a phrase
    /// for a toast.
    /// </summary>
    public static string RunSummary(int alerts) => alerts == 0 ? "Nothing new to look at." : Words.Count(alerts, "thing", "things") + " worth a look.";

    /// <summary>The alerts the user asked about, deduplicated and cut down to the ones we have words for.</summary>
    public static IReadOnlyList<BackgroundAlert> Keep(IEnumerable<BackgroundAlert> alerts, IReadOnlySet<string> enabledKinds) => (alerts ?? [])
        .Where(a => a is not null && !string.IsNullOrWhiteSpace(a.Title))
        .Where(a => BackgroundAlertKinds.IsKnown(a.Kind) && enabledKinds.Contains(a.Kind))
        .DistinctBy(a => (a.Kind.ToLowerInvariant(), a.Title))
        .ToList();

    /// <summary>
    /// Returns an empty list when there are no alerts or max is zero or less.
    /// </summary>
    public static IReadOnlyList<ToastMessage> Notifications(IReadOnlyList<BackgroundAlert> alerts, int max)
    {
        var messages = new List<ToastMessage>();
        if (alerts.Count == 0 || max <= 0)
        {
            return messages;
        }

        // When there are more alerts than max, one slot is kept for a summary toast. Example: 5
        // alerts and max 3 show 2 alerts, leaving 3 for the summary, 3 toasts in all. 3 alerts and
        // max 3 show all 3 and no summary. 2 alerts and max 1 show 0, so only the summary toast
        // appears.
        var shown = alerts.Count <= max ? alerts.Count : max - 1;
        foreach (var alert in alerts.Take(shown))
        {
            // Alerts without a module open the home screen rather than a tool.
            var link = string.IsNullOrWhiteSpace(alert.ModuleId) ? "brightfix:home" : LaunchArguments.ToolLink(alert.ModuleId);
            messages.Add(new ToastMessage(alert.Title, alert.Detail, ReviewButton, link));
        }

        // Rest is only above zero when the list was cut, so the summary toast never appears when
        // every alert fits.
        var rest = alerts.Count - shown;
        if (rest > 0)
        {
            messages.Add(new ToastMessage("Brightfix Watchdog",
                Words.Count(rest, "more thing", "more things") + " worth a look. Open Brightfix to see them.", ReviewButton, "brightfix:home"));
        }

        return messages;
    }
}
