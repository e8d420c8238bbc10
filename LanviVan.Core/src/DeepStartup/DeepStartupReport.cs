using LanviVan.Core.Abstractions;
using LanviVan.Core.Modules;
using LanviVan.Core.Platform;

namespace LanviVan.Core.DeepStartup;

/// <summary>
/// Turns what the autorun readers found into the findings the report and the GUI show.
///
/// Two things are decided here, and both are plain text:
///   - What to show. Every entry the readers produced is counted, so the summary is
///     true of the whole machine, but entries Windows itself ships and that nothing
///     about them is unusual are left out of the per-entry findings. Anything flagged,
///     and anything that is not signed by Microsoft, is always shown. The setting
///     <c>show-microsoft=true</c> lists those too.
///   - The colour. Entries and groups that are unusual are warnings. An area that is
///     normally empty and is empty counts as fine; everything else is information.
///
/// Only the facts are coloured. The note says what a finding means and what to do,
/// which is the same whatever the state of the machine.
/// </summary>
public static class DeepStartupReport
{
    /// <summary>
    /// How many of an area's ordinary entries are listed. Entries worth a look are always
    /// listed; the rest beyond this number are only named in the group's details.
    /// <c>show-microsoft=true</c> lists a lot more.
    /// </summary>
    public const int ListedPerGroup = 40;

    /// <inheritdoc cref="ListedPerGroup"/>
    public const int ListedPerGroupWithMicrosoft = 500;

    /// <summary>The Deep-Dive tab dot for the group that names what starts on the machine.</summary>
    public const string OverviewGroup = "Everything that starts";

    /// <summary>The Deep-Dive tab dot for the browser extensions.</summary>
    public const string BrowserGroup = "Browser extensions";

    /// <summary>One area's full name, ending in what it holds; sentence form.</summary>
    public static string GroupTitle(AutorunArea area) => area switch
    {
        AutorunArea.RegistryRun => "Startup entries in the registry",
        AutorunArea.StartupFolder => "Startup folders",
        AutorunArea.SignIn => "Windows sign-in settings",
        AutorunArea.ProgramRedirect => "Program redirects",
        AutorunArea.DllInjection => "Add-ins loaded into other programs",
        AutorunArea.Service => "Services",
        AutorunArea.Driver => "Drivers",
        AutorunArea.ScheduledTask => "Scheduled tasks",
        AutorunArea.WmiSubscription => "WMI event subscriptions",
        _ => "Other",
    };

    /// <summary>
    /// One plain sentence on what the area is for (a non-technical owner reads a
    /// sentence, not a Microsoft term).
    /// </summary>
    public static string GroupIntro(AutorunArea area) => area switch
    {
        AutorunArea.RegistryRun => "Programs the Run, RunOnce and policy keys start when Windows starts or someone signs in.",
        AutorunArea.StartupFolder => "Shortcuts and programs in the Startup folders, for this person and for everyone.",
        AutorunArea.SignIn => "What Windows starts as part of signing in. Normally only explorer.exe and userinit.exe.",
        AutorunArea.ProgramRedirect => "Settings that make Windows run something else when a program starts or closes. Normally there are none.",
        AutorunArea.DllInjection => "DLLs Windows loads into other programs (AppInit_DLLs and AppCertDlls). Normally there are none.",
        AutorunArea.Service => "Background programs Windows starts, whether or not anyone is signed in.",
        AutorunArea.Driver => "Hardware and system drivers that load by themselves.",
        AutorunArea.ScheduledTask => "Tasks Task Scheduler runs at startup, at sign-in or on a timetable.",
        AutorunArea.WmiSubscription => "Hidden WMI rules that run something when a Windows event happens. Windows has one of its own; anything else is unusual.",
        _ => string.Empty,
    };

    private static bool NormallyEmpty(AutorunArea area) => area switch
    {
        // Nothing in a registry of redirects or injected DLLs is normal.
        AutorunArea.ProgramRedirect or AutorunArea.DllInjection => true,

        // Only Windows' own entries belong here; anything more is the thing.
        AutorunArea.SignIn or AutorunArea.WmiSubscription => true,

        _ => false,
    };

    /// <summary>
    /// Builds the findings. <paramref name="items"/> is what the readers returned, in
    /// <paramref name="companyOf"/> the publisher stamped into a file found on disk.
    /// </summary>
    public static Report Build(
        IReadOnlyList<AutorunItem> items,
        WritableFolders folders,
        bool showMicrosoft,
        IReadOnlyDictionary<string, int> counts,
        BrowserSummary? browser,
        Func<string, string> companyOf,
        string? checkedFor = null)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(folders);
        ArgumentNullException.ThrowIfNull(counts);
        ArgumentNullException.ThrowIfNull(companyOf);

        // Each entry is judged twice. Micro asks whether it would be hidden given its real flags,
        // and Routine asks the same with no flags at all, so Routine is true of anything Microsoft
        // ships even when something about it is unusual. The overview's "from outside Microsoft"
        // count uses Routine, while the lists and the hidden count use Micro.
        var judged = items
            .Select(i => (i, Flags: AutorunRules.Evaluate(i, folders)))
            .Select(x => (x.i, x.Flags, Micro: AutorunRules.IsHiddenByDefault(x.i, x.Flags), Routine: AutorunRules.IsHiddenByDefault(x.i, Array.Empty<(AutorunFlag, string)>())))
            .ToList();

        var total = judged.Count;
        // Counted on Routine, not Micro, so a flagged Microsoft entry still counts as Microsoft's
        // in the summary's "from outside Microsoft" figure.
        var outside = judged.Count(j => j.Routine is false);
        var attention = judged.Count(j => j.Flags.Count > 0);
        var hidden = judged.Count(j => j.Micro);
        var browserFlagged = browser?.Flagged.Count ?? 0;

        var findings = new List<Finding>();
        // Browser extensions that are worth a look are added to the attention count here and in
        // the summary and the Report, so the headline number covers both. The totals themselves
        // only count autorun entries.
        AddOverview(findings, judged.Select(j => (j.i.Area, j.Micro)).ToList(), total, outside, attention + browserFlagged, hidden, showMicrosoft, checkedFor);

        var listed = showMicrosoft ? ListedPerGroupWithMicrosoft : ListedPerGroup;

        foreach (var area in Enum.GetValues<AutorunArea>())
        {
            var inArea = judged.Where(j => j.i.Area == area).ToList();
            // This holds every entry that will be listed or named in the
            // details. Microsoft's unremarkable entries drop out unless showMicrosoft is set;
            // flagged entries are never hidden by Micro, so they always stay.
            var shown = inArea.Where(j => showMicrosoft || j.Micro is false).ToList();

            // Unusual first, then by name: the thing an owner came for sits at the top.
            var flagged = shown.Where(j => j.Flags.Count > 0).OrderBy(j => j.i.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            var ordinary = shown.Where(j => j.Flags.Count == 0).OrderBy(j => j.i.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

            // Only the ordinary entries are capped. Flagged ones are listed in full, so an area
            // with 45 ordinary entries and 3 flagged ones lists 3 + 40 findings and names the last
            // 5 only in the group's details.
            var page = ordinary.Take(listed).ToList();
            var leftOut = ordinary.Skip(listed).Select(j => j.i.Name).ToList();

            // Passed as zero when showMicrosoft is set, because those entries are then listed and
            // the group should not say they are left out.
            var micro = inArea.Count(j => j.Micro); // counted whether or not they are listed
            // The group summary finding is added before the area's entries, so in the findings
            // list each area's heading comes first.
            findings.Add(GroupSummary(area, inArea.Count, shown.Count, flagged.Count, showMicrosoft ? 0 : micro, leftOut, counts));

            // KnownDLLs is Windows's own list and sits in the same registry key as
            // AppInit_DLLs. Say what it is, and leave it out of the autoruns arithmetic.
            if (area == AutorunArea.DllInjection && counts.TryGetValue("KnownDLLs", out var known))
            {
                // Added after the DLL group's summary and before its entries. Its count never
                // enters total, outside or any group's numbers.
                findings.Add(new Finding
                {
                    Group = GroupTitle(area),
                    Label = "Known DLLs",
                    Value = $"{known} (Windows' own list)",
                    Severity = FindingSeverity.Info,
                    Note = "Core Windows DLLs every program shares. Counted only; this list rarely changes.",
                    Detail = "HKLM\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\KnownDLLs",
                });
            }

            // Flagged entries go first, then the capped ordinary page, each sorted by name under
            // the current culture and ignoring case.
            foreach (var (item, flags, _, _) in flagged.Concat(page))
            {
                findings.Add(EntryFinding(item, flags, companyOf));
            }
        }

        // Browser extensions, separate from the autorun report.
        if (browser is not null)
        {
            AddBrowser(findings, browser);
        }

        return new Report(
            Summary(total, outside, attention + browserFlagged),
            findings,
            total,
            outside,
            attention + browserFlagged,
            hidden);
    }

    /// <summary>
    /// The one sentence put at the top of the report. Short enough to read aloud.
    /// </summary>
    internal static string Summary(int total, int outside, int attention)
    {
        // Zero entries means nothing was read, not a clean machine, so the usual sentence with its
        // counts is not used.
        if (total == 0)
        {
            return "Nothing could be read about what starts on this computer.";
        }

        // Example: total 120, outside 18, attention 2 gives "120 things start by themselves, 18
        // from outside Microsoft. 2 are worth a look." (the first part as Words.Count writes it).
        var head = $"{Words.Count(total, "thing starts", "things start")} by themselves, {outside} from outside Microsoft.";
        return attention switch
        {
            0 => $"{head} Nothing looks out of place.",
            1 => $"{head} One is worth a look.",
            _ => $"{head} {attention} are worth a look.",
        };
    }

    private static void AddOverview(
        List<Finding> findings,
        IReadOnlyList<(AutorunArea Area, bool Micro)> judged,
        int total,
        int outside,
        int attention,
        int hidden,
        bool showMicrosoft,
        string? checkedFor)
    {
        // Only shown when a name was given. It says whose per-user startup places were read.
        if (checkedFor is not null)
        {
            findings.Add(new Finding
            {
                Group = OverviewGroup,
                Label = "Checked for",
                Value = checkedFor,
                Note = "The person signed in to Windows, not the administrator account Brightfix runs as.",
            });
        }

        findings.Add(new Finding
        {
            Group = OverviewGroup,
            Label = "Things that start by themselves",
            Value = $"{total} found",
            Severity = attention > 0 ? FindingSeverity.Warning : FindingSeverity.Ok,
            Note = $"{outside} are from outside Microsoft. " + attention switch
            {
                1 => "One is worth a look and is shown first in its list below.",
                0 => "None of them looks out of place.",
                _ => $"{attention} are worth a look and are shown first in their lists below.",
            } + " This only looks. Nothing is changed or switched off.",
        });

        // Counts the Micro entries per area, whether or not they end up listed. Areas with none
        // are left out, and an empty result becomes "None." below.
        var byArea = string.Join(Environment.NewLine,
            Enum.GetValues<AutorunArea>()
                .Select(a => (Area: a, Count: judged.Count(j => j.Area == a && j.Micro)))
                .Where(x => x.Count > 0)
                .Select(x => $"{GroupTitle(x.Area)}: {x.Count}"));

        findings.Add(new Finding
        {
            Group = OverviewGroup,
            Label = "Microsoft's own entries",
            Value = showMicrosoft ? $"{hidden} listed" : $"{hidden} not listed",
            Severity = FindingSeverity.Info,
            Note = showMicrosoft
                ? "Windows' own entries are listed too, as asked."
                : "Windows' own entries, signed by Microsoft and with nothing unusual about them, are counted but left out so the rest is easier to read.",
            Detail = (byArea.Length == 0 ? "None." : byArea) + Environment.NewLine +
                     "Set the option show-microsoft=true to list them.",
        });
    }

    private static Finding GroupSummary(
        AutorunArea area,
        int read,
        int listed,
        int flagged,
        int hidden,
        IReadOnlyList<string> leftOut,
        IReadOnlyDictionary<string, int> counts)
    {
        string value;
        FindingSeverity severity;
        // Nothing to list: an area that is normally empty and has nothing beyond Windows' own
        // entries is fine, otherwise it is information. "Only Windows' own" means entries were
        // read but all were hidden.
        if (listed == 0)
        {
            value = read == 0 ? "None" : "Only Windows' own";
            severity = NormallyEmpty(area) ? FindingSeverity.Ok : FindingSeverity.Info;
        }
        else
        {
            // listed counts every shown or named entry, including those only named in the details,
            // so it can be higher than the number of entry findings.
            value = flagged == 0 ? $"{listed} listed" : $"{listed} listed, {flagged} worth a look";
            severity = flagged > 0 ? FindingSeverity.Warning : FindingSeverity.Info;
        }

        // One sentence naming what the area is for.
        var intro = GroupIntro(area);
        // hidden arrives as zero when Microsoft's entries are being listed, so this sentence only
        // appears when they are actually left out.
        if (hidden > 0)
        {
            intro += " " + Words.Count(hidden, "Microsoft entry is", "Microsoft entries are") + " not listed.";
        }

        if (leftOut.Count > 0)
        {
            intro += $" {leftOut.Count} more are only named in the details, to keep the list short.";
        }

        var detail = new List<string> { $"Read: {read}. Listed: {listed}. Worth a look: {flagged}. Microsoft's own, not listed: {hidden}." };

        // Only these three areas have a separate raw count from the readers. It can differ from
        // read because services that are turned off, and drivers that are not boot, system or
        // automatic, are not autorun entries.
        var countKey = area switch
        {
            AutorunArea.Service => "Services read",
            AutorunArea.Driver => "Drivers read",
            AutorunArea.ScheduledTask => "Scheduled tasks read",
            _ => null,
        };
        if (countKey is not null && counts.TryGetValue(countKey, out var found))
        {
            detail.Add(area == AutorunArea.ScheduledTask
                ? $"Tasks read: {found}, hidden ones included."
                : $"{(area == AutorunArea.Service ? "Services" : "Drivers")} on this computer: {found}. {(area == AutorunArea.Service ? "Turned off ones are not counted above." : "Only boot, system and automatic ones are counted above.")}");
        }

        // Mentioned only when there is at least one filter; zero or a missing key adds nothing.
        if (area == AutorunArea.WmiSubscription && counts.TryGetValue("WMI other filters", out var other) && other > 0)
        {
            detail.Add($"Filters other than Windows' own: {other}. A filter alone runs nothing; only a bound consumer does.");
        }

        // Mentioned only when at least one key could not be read.
        if (area == AutorunArea.ProgramRedirect && counts.TryGetValue("IFEO keys not readable", out var refused) && refused > 0)
        {
            detail.Add($"Keys that refused to be read: {refused}. Windows protects a few of its own.");
        }

        if (leftOut.Count > 0)
        {
            detail.Add("Also present: " + string.Join(", ", leftOut) + ".");
        }

        // Group and Label are the same title, so the summary reads as the heading of its own
        // group.
        return new Finding
        {
            Group = GroupTitle(area),
            Label = GroupTitle(area),
            Value = value,
            Severity = severity,
            Note = intro,
            Detail = string.Join(Environment.NewLine, detail),
        };
    }

    /// <summary>
    /// One finding per entry, written to be read: what it is in words, who makes it,
    /// and a plain sentence on whether it needs a look.
    /// </summary>
    internal static Finding EntryFinding(
        AutorunItem item,
        IReadOnlyList<(AutorunFlag Flag, string Reason)> flags,
        Func<string, string> companyOf)
    {
        // The company is only read from a file that is present and has a path; a missing or
        // unknown file gives null, and companyOf is never called.
        var company = item.File == AutorunFileState.Present && item.ImagePath is not null ? companyOf(item.ImagePath) : null;
        // Flagged entries explain their flags and ask for a technician instead of naming the
        // publisher; the publisher still shows in the value and the details.
        var note = flags.Count > 0
            ? string.Join(" ", flags.Select(f => f.Reason)) + " If you do not recognise it, have a technician look at it."
            : PublisherSentence(item, company);

        var detail = new List<string> { "Location: " + item.Location };
        if (item.Command is not null)
        {
            detail.Add("Command: " + item.Command);
        }

        if (item.ImagePath is not null)
        {
            // The path is still shown for a missing file, marked as missing, so the owner can see
            // what the entry points to.
            detail.Add("File: " + item.ImagePath + (item.File == AutorunFileState.Missing ? " (missing)" : ""));
        }

        if (item.HostPath is not null)
        {
            detail.Add("Run by: " + item.HostPath);
        }

        // A signed entry names its signer and where the signature came from. An unsigned file that
        // is present states its signature status; a missing or unknown file gets neither line.
        if (item.Signature.IsSigned)
        {
            detail.Add($"Signer: {item.Signature.Subject} ({(item.Signature.Source == SignatureSource.Catalog ? "Windows catalog" : "embedded signature")})");
        }
        else if (item.File == AutorunFileState.Present)
        {
            detail.Add($"Signature: {item.Signature.Status}{(item.Signature.Explanation is null ? "" : ". " + item.Signature.Explanation)}");
        }

        if (company is not null)
        {
            detail.Add("Company in the file: " + company);
        }

        detail.AddRange(item.Facts);
        if (flags.Count > 0)
        {
            detail.Add("Flags: " + string.Join(", ", flags.Select(f => f.Flag)));
        }

        return new Finding
        {
            Group = GroupTitle(item.Area),
            Label = item.Name,
            Value = ValueText(item, company) + (item.Enabled ? "" : ", turned off"),
            Severity = flags.Count > 0 ? FindingSeverity.Warning : FindingSeverity.Info,
            Note = note,
            Detail = string.Join(Environment.NewLine, detail),
        };
    }

    /// <summary>
    /// The short value shown next to each entry: the signer, or that there is none.
    /// </summary>
    internal static string ValueText(AutorunItem item, string? company)
    {
        // The file state is checked before the signature, because a signature on a file that is
        // not there says nothing.
        if (item.File == AutorunFileState.Missing)
        {
            return "File missing";
        }

        if (item.File == AutorunFileState.Unknown)
        {
            return item.Area == AutorunArea.WmiSubscription ? "Script or command" : "No file to check";
        }

        // A driver or hardware program is often signed through Microsoft's hardware
        // programme rather than by its maker; say so rather than calling it unsigned.
        var signature = item.Signature;
        // Checked before the valid-signature case, so a certified driver is not labelled just
        // "Microsoft" when the file names its maker.
        if (AutorunRules.IsHardwareProgramme(signature))
        {
            return company is null ? "Microsoft-certified" : company + ", Microsoft-certified";
        }

        if (signature.Status == SignatureStatus.Valid && signature.IsSigned)
        {
            // A valid signature from Microsoft's own signer is shown as "Microsoft"; any other
            // valid signer is shown by its friendly name.
            return AutorunRules.IsMicrosoftOwn(signature) ? "Microsoft" : signature.FriendlyName;
        }

        // A signature Windows refuses to accept is not the same as none at all, so it is
        // not called "Not signed".
        if (signature.Status == SignatureStatus.Invalid)
        {
            return "Signature does not check out";
        }

        // We could not even ask, which says nothing about the file: say that, not "Not
        // signed".
        if (signature.Status == SignatureStatus.CouldNotCheck)
        {
            return "Publisher not checked";
        }

        // Reached for the remaining statuses. A Store app's file carries no signature of its own,
        // so it is named as a Store app rather than called unsigned.
        return item.PackagedApp ? "Store app" : "Not signed";
    }

    /// <summary>
    /// One honest plain sentence on whether the entry needs a look.
    /// </summary>
    internal static string PublisherSentence(AutorunItem item, string? company)
    {
        // Same order as ValueText: the file state first, then the hardware programme, then
        // packaged apps, then the general publisher sentence.
        if (item.File == AutorunFileState.Unknown)
        {
            return item.Area == AutorunArea.WmiSubscription
                ? "Runs a script or command kept inside the subscription itself."
                : "Brightfix could not tell which file this starts, so it could not check who made it.";
        }

        var signature = item.Signature;
        if (AutorunRules.IsHardwareProgramme(signature))
        {
            var thing = item.Area == AutorunArea.Driver ? "driver" : "program";
            // TrimEnd drops any final full stop from the company name so the sentence carries only
            // one.
            return company is null
                ? $"A {thing} tested and signed through Microsoft's hardware programme. The file does not name its maker."
                : $"A {thing} from {Words.Sentence(company).TrimEnd('.')}, tested and signed through Microsoft's hardware programme.";
        }

        // A Store app's program file carries no signature of its own. Say that plainly.
        if (item.PackagedApp && signature.Status == SignatureStatus.NotSigned)
        {
            return "Part of a Store app. Windows checks an app package's signature when it is installed, so the program file inside has none of its own.";
        }

        // The publisher description is the same one the startup manager module uses, so both
        // places word a publisher alike.
        var verdict = Modules.StartupManagerModule.DescribePublisher(item.Signature);
        if (item.HostPath is not null)
        {
            // Only the file name of the host is shown here; the full path is in the details.
            verdict += " Run by " + AutorunCommand.SafeFileName(item.HostPath) + ".";
        }

        // A script host runs whatever it is given; the signature on wscript.exe says nothing
        // about it, and only the file's own line does.
        if (AutorunCommand.IsScriptHost(item.ImagePath))
        {
            verdict += " It is a Windows program that runs whatever it is given, so check the command in the details.";
        }

        return verdict;
    }

    private static void AddBrowser(List<Finding> findings, BrowserSummary browser)
    {
        findings.Add(new Finding
        {
            Group = BrowserGroup,
            Label = BrowserGroup,
            Value = browser.Profiles == 0
                ? "No browser profiles found"
                : Words.Count(browser.Extensions, "extension", "extensions") + " in " + Words.Count(browser.Profiles, "profile", "profiles") +
                  (browser.Flagged.Count > 0 ? $", {browser.Flagged.Count} worth a look" : ""),
            Severity = browser.Flagged.Count > 0 ? FindingSeverity.Warning : FindingSeverity.Info,
            Note = "Extensions start with the browser and can see what you do in it. Scam Shield lists every one of them with what it can do.",
        });

        // Sorted by browser name ignoring case, then by extension name under the current culture.
        // Only flagged extensions get their own finding; the rest are only counted.
        foreach (var (extension, why) in browser.Flagged
                                                .OrderBy(f => f.Extension.Browser, StringComparer.OrdinalIgnoreCase)
                                                .ThenBy(f => f.Extension.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            findings.Add(new Finding
            {
                Group = BrowserGroup,
                Label = extension.Name,
                Value = extension.Browser + ", " + extension.Profile + (extension.Enabled ? "" : ", turned off"),
                Severity = FindingSeverity.Warning,
                Note = why + " If you do not recognise it, remove it from the browser's Extensions page.",
                Detail = $"Id {extension.Id}. Source {extension.Source}. Profile {extension.Profile}.",
            });
        }
    }

    /// <summary>One report: the sentence at the top and the findings behind it.</summary>
    public sealed record Report(
        string Summary,
        IReadOnlyList<Finding> Findings,
        int Total,
        int OutsideMicrosoft,
        int WorthALook,
        int Hidden);
}
