using LanviVan.Core.History;
using LanviVan.Core.Licensing;
using LanviVan.Core.Modules;
using LanviVan.Core.Setup;

namespace LanviVan.Core.Background;

/// <summary>
/// When the app updater (winget) is switched on, which software may move to a new version.
///
/// The user must tick the software by hand, and only the exact list they agreed to, at the time they agreed, is
/// updated. Software added to the list later stays unconsented and unused until a person approves the list again.
/// </summary>
public static partial class AppAutoUpdateRules
{
    /// <summary>The module id the run history and the result file record the run under.</summary>
    public const string ModuleId = "app-auto-updates";

    /// <summary>The title the run history line carries.</summary>
    public const string Title = "App updates";

    /// <summary>
    /// The answer when the app holding the files must be closed before their update can be installed.
    /// Nothing gets closed for the user: the run skips that software and tries it again next week.
    /// </summary>
    public const int PackageInUse = -1978334975;

    /// <summary>The answer when a file that must be replaced is still in use by a running program.</summary>
    public const int FileInUse = -1978334973;

    /// <summary>
    /// Software the run never updates, by its winget identifier, and why.
    /// Software that updates itself, and software Windows or a driver tool keeps current, are noise in an undo screen;
    /// what other software depends on would break that software. Case-insensitive. This is a safety list: it grows
    /// only on evidence of harm.
    /// </summary>
    public static IReadOnlyDictionary<string, AppExclusion> Exclusions => Excluded;

    /// <summary>Browsers, which are named by identifier rather than by vendor prefix.</summary>
    public static IReadOnlyCollection<string> Browsers { get; } = BuildBrowsers();

    /// <summary>
    /// Built once at type load; every lookup afterwards is case-insensitive because the dictionary
    /// carries an ordinal-ignore-case comparer.
    /// </summary>
    private static readonly Dictionary<string, AppExclusion> Excluded = BuildExclusions();

    /// <summary>
    /// Why the catalogue keeps this software out of the list, or null when it does not.
    /// </summary>
    public static AppExclusion? ExclusionFor(string id)
    {
        // A blank id is treated as excluded rather than allowed, so a missing identifier can never
        // slip through to an update.
        if (string.IsNullOrWhiteSpace(id))
        {
            // No way to tell which software this is, so nothing may be done about it.
            return AppExclusion.WindowsHandles;
        }

        // Surrounding spaces are dropped first, so " Google.Chrome " finds the same entry as
        // "Google.Chrome".
        string wanted = id.Trim();
        if (Excluded.TryGetValue(wanted, out AppExclusion reason))
        {
            return reason;
        }

        // The never-remove names cover the Windows store apps, which a run never touches for the same reason.
        bool windows = AppCatalog.NeverRemoved.Any(n => n.Equals(wanted, StringComparison.OrdinalIgnoreCase));
        // Null here means the software may be offered; any non-null reason keeps it out.
        return windows ? AppExclusion.WindowsHandles : null;
    }

    /// <summary>Whether the catalogue keeps this software out of every run, for whatever reason.</summary>
    private static bool IsExcluded(string id) => ExclusionFor(id) is not null;

    /// <summary>The words the panel shows beside software that may not be moved to a new version.</summary>
    public static string ReasonText(AppExclusion reason) => reason switch
    {
        AppExclusion.UpdatesItself => "Updates itself",
        AppExclusion.WindowsHandles => "Windows handles this",
        _ => "Other programs depend on this",
    };

    /// <summary>
    /// The identifiers a run may update: the row is on, there is a consent time, and a software is both in the list
    /// and in the consent list. An identifier missing from the consent list is not updated.
    /// </summary>
    public static IReadOnlyList<string> Approved(PlusSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Both switches are needed: turning the row on without a recorded consent time, or the
        // reverse, updates nothing.
        if (!settings.AppUpdatesOn || settings.AppUpdatesConsentAt is null)
        {
            return [];
        }

        // Only ids in the consent list survive, so an id ticked after consent was given is dropped
        // until consent is asked for again.
        HashSet<string> agreed = new(settings.AppUpdatesConsentIds ?? [], StringComparer.OrdinalIgnoreCase);
        // Exclusions are checked again here, so an id that joined the exclusion list after consent
        // was given is still left alone. Duplicates that differ only in case collapse to the first
        // one seen.
        return (settings.AppUpdateIds ?? [])
            .Where(id => agreed.Contains(id) && AppUpdateModule.IsPlausiblePackageId(id) && !IsExcluded(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Whether this edition may run unattended app updates at all.</summary>
    public static bool Licensed(TechnicianAccess access) => Editions.Allows(access, Feature.AppAutoUpdates);

    /// <summary>
    /// The software a run may update: in the approved list and among the software with an update available.
    /// An identifier off a read screen is never trusted to be plausible.
    /// </summary>
    public static IReadOnlyList<AppUpdateCandidate> Choose(IReadOnlyCollection<string> approved,
        IEnumerable<AppUpdateCandidate> upgradable)
    {
        // The approved ids are checked again against exclusions and plausibility, because the
        // upgradable rows come from winget output and not from settings.
        HashSet<string> ids = new(approved, StringComparer.OrdinalIgnoreCase);
        // Sorting by display name gives a stable, readable order for the run and its history. When
        // an id shows up twice, only the first row is kept.
        return upgradable
            .Where(a => ids.Contains(a.Id) && !IsExcluded(a.Id) && AppUpdateModule.IsPlausiblePackageId(a.Id))
            .DistinctBy(a => a.Id, StringComparer.OrdinalIgnoreCase)
            .OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Whether winget's exit code means an application had its files open or its update could not be installed while it
    /// ran. The run skips that software and says so. Everything else is left as winget reported it.
    /// </summary>
    public static bool MeansOpen(int exitCode) => exitCode is PackageInUse or FileInUse;

    /// <summary>
    /// The list a panel keeps of software the machine currently has: what is on it now merged with what the last run
    /// saw, so software that was up to date at the time of a run still appears. Newest sightings first, capped so the
    /// panel stays readable on a machine with a great deal of software.
    /// </summary>
    public static IReadOnlyList<KnownApp> MergeKnown(IReadOnlyList<KnownApp> current,
        IEnumerable<AppUpdateCandidate> listed, DateTimeOffset when) => listed
        .Where(a => AppUpdateModule.IsPlausiblePackageId(a.Id))
        .Select(a => new KnownApp(a.Id, a.Name, a.CurrentVersion, a.AvailableVersion, when))
        .Concat(current ?? [])
        .DistinctBy(a => a.Id, StringComparer.OrdinalIgnoreCase)
        .Take(200)
        .ToList();

    private static Dictionary<string, AppExclusion> BuildExclusions()
    {
        Dictionary<string, AppExclusion> list = new(StringComparer.OrdinalIgnoreCase);
        // Assigning by index rather than calling Add lets a later group overwrite an earlier
        // reason for the same id instead of throwing on a duplicate.
        void add(AppExclusion reason, string[] ids) { foreach (string id in ids) list[id] = reason; }

        // Browsers count as updating themselves, so they share that reason and the panel text
        // "Updates itself".
        add(AppExclusion.UpdatesItself, BuildBrowsers().ToArray());
        add(AppExclusion.UpdatesItself,
        [
            "Brightfix.Brightfix", "Microsoft.VisualStudioCode", "Microsoft.VisualStudioCode.Insiders",
            "Microsoft.Teams", "Microsoft.Teams.Classic", "Microsoft.OneDrive", "Microsoft.Office",
            "Microsoft.PowerToys", "Microsoft.WindowsTerminal", "Microsoft.WindowsTerminal.Preview",
        ]);
        add(AppExclusion.WindowsHandles,
        [
            // Windows itself, and the installer winget updates with.
            "Microsoft.AppInstaller", "Microsoft.DesktopAppInstaller", "Microsoft.WindowsStore",
            "Microsoft.WindowsPCHealthCheck", "Microsoft.Sysinternals.Suite", "Microsoft.MicrosoftEdgeUpdate",
            // Driver and support tools own the drivers; replacing their engine out from under them leaves their own
            // privileged helper without what it expects.
            "Intel.IntelDriverAndSupportAssistant", "Nvidia.GeForceExperience", "Nvidia.PhysX", "Nvidia.App",
            "AMD.AdrenalinEdition", "Dell.CommandUpdate", "Dell.CommandUpdate.Universal", "Dell.SupportAssist",
            "Lenovo.SystemUpdate", "Lenovo.Vantage", "HP.ImageAssistant", "HP.SupportAssistant", "ASUS.MyASUS",
            "Realtek.AudioDriver", "Intel.ChipsetDeviceSoftware",
        ]);
        // Each major version is combined with each flavour: 8 majors times 5 flavours gives 40
        // ids, such as "Microsoft.DotNet.SDK.8".
        foreach (string major in new[] { "3_1", "5", "6", "7", "8", "9", "10", "11" })
        {
            foreach (string flavour in new[] { "Runtime", "DesktopRuntime", "AspNetCore", "HostingBundle", "SDK" })
            {
                add(AppExclusion.ProgramsDependOnIt, [$"Microsoft.DotNet.{flavour}.{major}"]);
            }
        }

        // Each year gets both an x86 and an x64 id, so 5 years give 10 ids.
        foreach (string year in new[] { "2005", "2008", "2010", "2012", "2013" })
        {
            add(AppExclusion.ProgramsDependOnIt, [$"Microsoft.VCRedist.{year}.x86", $"Microsoft.VCRedist.{year}.x64"]);
        }

        add(AppExclusion.ProgramsDependOnIt,
        [
            "Microsoft.VCRedist.2015+.x86", "Microsoft.VCRedist.2015+.x64", "Microsoft.VCRedist.2015+.arm64",
            "Microsoft.EdgeWebView2Runtime", "Microsoft.DotNet.Framework.DeveloperPack_4", "Microsoft.DirectX",
            "Microsoft.XNARedist", "Microsoft.UI.Xaml.2.7", "Microsoft.UI.Xaml.2.8",
            "Microsoft.VCLibs.Desktop.14", "Microsoft.WindowsAppSDK", "Oracle.JavaRuntimeEnvironment",
            "Microsoft.OpenJDK.11", "Microsoft.OpenJDK.17", "Microsoft.OpenJDK.21", "Microsoft.OpenJDK.25",
        ]);
        // Covers "Microsoft.WindowsAppRuntime.1.0" through "Microsoft.WindowsAppRuntime.1.9", ten
        // ids; a higher minor version is not on the list.
        for (int minor = 0; minor <= 9; minor++)
        {
            add(AppExclusion.ProgramsDependOnIt, [$"Microsoft.WindowsAppRuntime.1.{minor}"]);
        }

        return list;
    }

    private static HashSet<string> BuildBrowsers()
    {
        HashSet<string> all = new(StringComparer.OrdinalIgnoreCase)
        {
            "Microsoft.Edge", "Microsoft.Edge.Beta", "Microsoft.Edge.Dev", "Microsoft.Edge.Canary",
            "Google.Chrome", "Google.Chrome.EXE", "Google.Chrome.Beta", "Google.Chrome.Dev", "Google.Chrome.Canary",
            "Mozilla.Firefox", "Mozilla.Firefox.ESR", "Mozilla.Firefox.Beta", "Mozilla.Firefox.DeveloperEdition",
            "Mozilla.Firefox.Nightly", "Brave.Brave", "Brave.Brave.Beta", "Brave.Brave.Nightly", "Opera.Opera",
            "Opera.OperaGX", "Vivaldi.Vivaldi",
        };

        // Firefox ships one winget entry per language, and a tool or technician can land on any of them.
        string[] languages = ["en-US", "en-GB", "en-CA", "de", "fr", "es-ES", "es-MX", "it", "nl", "pl", "pt-BR",
            "pt-PT", "ru", "ja", "zh-CN", "zh-TW", "ko", "sv-SE", "da", "nb-NO", "fi", "cs", "tr", "uk", "hu", "el", "ro"];
        // Each language adds a release id and an ESR id, so 27 languages add 54 ids on top of the
        // fixed list.
        foreach (string language in languages)
        {
            all.Add($"Mozilla.Firefox.{language}");
            all.Add($"Mozilla.Firefox.ESR.{language}");
        }

        return all;
    }
}

/// <summary>App update wording shared by the panel, the report, and the run history.</summary>
public static class AppAutoUpdateWording
{
    /// <summary>The words printed on the switch that turns App updates on.</summary>
    public const string SwitchLabel = "Keep my apps up to date";

    /// <summary>Plain words about what the row means.</summary>
    public const string WhatItDoes =
        "Once a week with Autopilot, Brightfix installs updates for the apps you tick below. "
        + "Browsers, Windows parts and the frameworks other programs need are left alone.";

    /// <summary>Stated on the panel beside the tick list, so nobody wonders why a new app is not in it.</summary>
    public const string NewAppsLine =
        "New apps are not added automatically. Tick them here when you want them kept up to date.";

    /// <summary>Said in place of the list while Autopilot is off, which is the honest situation.</summary>
    public const string NeedsAutopilot = "App updates run with Autopilot. Turn Autopilot on first.";

    /// <summary>Said in place of the list before Brightfix has ever looked at what is installed.</summary>
    public const string NoListYet =
        "Brightfix has not checked your apps yet. Open Update your programs and press Check, and the apps "
        + "with updates show here.";

    /// <summary>Written on the restore point the run makes first, where System Restore keeps them a short time.</summary>
    public const string RestorePointDescription = "Brightfix before app updates";

    /// <summary>Appended to an app updates run of at least one update: the reversal promise.</summary>
    public const string NoUndoNote =
        "App updates cannot be undone in Brightfix. A restore point was made before they ran.";

    /// <summary>Replaces the no-undo note when nothing was updated, so the one expected in is about actual changes.</summary>
    public const string NothingInstalledNote = "Nothing was installed, so there is nothing to undo.";

    /// <summary>One notification line when Windows would not make the restore point and the run stopped with software untouched.</summary>
    public const string SkippedNoRestorePoint =
        "App updates were skipped because Windows could not make a restore point. They run next week.";

    /// <summary>One notification line when the run waited for mains power and the machine stayed on battery.</summary>
    public const string SkippedOnBattery =
        "App updates waited because the PC was on battery. They run next week.";

    /// <summary>The one line that stands for all skipped software when the restore point could not be made.</summary>
    public const string NoRestorePoint =
        "No apps were updated because Windows could not make a restore point first. They run next week.";

    /// <summary>The line kept when nothing the user ticked needed an update, so the run still leaves a record and says so.</summary>
    public const string UpToDate = "The apps you ticked are up to date.";

    /// <summary>
    /// The exact paragraphs shown in the consent when App updates is first switched on,
    /// listing the number of apps the user is agreeing to let updates install.
    /// </summary>
    public static IReadOnlyList<string> ConsentParagraphs(int count) =>
    [
        $"Brightfix will install updates for the {Apps(count)} you ticked, once a week with Autopilot. "
        + "An update can change how an app looks or works, and Brightfix cannot roll an app back to its "
        + "older version. A restore point is made first. You can turn this off at any time.",

        "Updating accepts each program's license terms for you, the same as clicking Accept in its own "
        + "installer. Only the programs you ticked are updated.",

        "Updates come through winget, the updater built into Windows, from its own list of software. "
        + "Brightfix downloads nothing itself. An app that is open when its turn comes is skipped and tried "
        + "again next week.",
    ];

    /// <summary>Title of the one-time consent the turning-on asks.</summary>
    public const string ConsentTitle = "Keep these apps up to date?";

    /// <summary>Button that records the consent and turns App updates on.</summary>
    public const string ConsentConfirm = "Turn on";

    /// <summary>The tick that must be made before the consent can be confirmed.</summary>
    public const string ConsentTick =
        "I understand Brightfix cannot roll an app back to its older version";

    /// <summary>The diagnostic-log line recording exactly what the user agreed to, and when.</summary>
    public static string ConsentLogLine(IEnumerable<string> ids, DateTimeOffset when) =>
        $"{SwitchLabel} was turned on at {when:O} for exactly these winget ids: {string.Join(", ", ids)}.";

    /// <summary>The result-file notes line when winget could not be reached for a listing and nothing was installed.</summary>
    public static string CouldNotCheck(string problem) =>
        "Brightfix could not check for app updates, so none were installed. "
        + (string.IsNullOrWhiteSpace(problem) ? "The log has the details." : problem);

    /// <summary>The plain reason an app update was skipped, stated once and used everywhere the run says so.</summary>
    public static string SkipWords(AppUpdateOutcomeKind kind) => kind switch
    {
        AppUpdateOutcomeKind.SkippedOpen => "it was open, so it was left alone",
        AppUpdateOutcomeKind.SkippedBattery => "the PC was on battery",
        _ => "it was not reached",
    };

    /// <summary>The notification line for a finished run, or null when the notifier shows only the standard summary.</summary>
    public static string? Notification(IReadOnlyCollection<AppUpdateAppOutcome> apps)
    {
        List<string> parts = [];
        // Each outcome kind is counted separately and is named in the line only when its count is
        // above zero, always in this order.
        int updated = apps.Count(a => a.Kind == AppUpdateOutcomeKind.Updated);
        int open = apps.Count(a => a.Kind == AppUpdateOutcomeKind.SkippedOpen);
        int battery = apps.Count(a => a.Kind == AppUpdateOutcomeKind.SkippedBattery);
        int failed = apps.Count(a => a.Kind == AppUpdateOutcomeKind.Failed);
        int unreached = apps.Count(a => a.Kind == AppUpdateOutcomeKind.NotReached);

        if (updated > 0)
        {
            parts.Add($"{Apps(updated)} updated");
        }

        if (open > 0)
        {
            // Example: open = 2 gives "2 skipped because they were open".
            parts.Add($"{open} skipped because {(open == 1 ? "it was" : "they were")} open");
        }

        if (battery > 0)
        {
            parts.Add($"{battery} waited because the PC was on battery");
        }

        if (failed > 0)
        {
            parts.Add($"{failed} could not be updated");
        }

        if (unreached > 0)
        {
            parts.Add($"{unreached} not reached before the run stopped");
        }

        // Null when there are no outcomes at all, which Summary turns into the up-to-date line.
        return parts.Count == 0 ? null : $"{string.Join(", ", parts)}.";
    }

    /// <summary>The summary the run writes down: the notification line, or the up-to-date line.</summary>
    public static string Summary(IReadOnlyCollection<AppUpdateAppOutcome> apps) =>
        Notification(apps) ?? UpToDate;

    /// <summary>The run history line for one software, with the exit code of the installer next to what happened to it.</summary>
    public static HistoryLine Line(AppUpdateAppOutcome outcome)
    {
        AppUpdateCandidate app = outcome.App;
        // winget reports "Unknown" when it cannot tell the installed version; that value is
        // replaced by neutral wording rather than printed as if it were a version.
        string from = string.IsNullOrWhiteSpace(app.CurrentVersion) || app.CurrentVersion.Equals("Unknown", StringComparison.OrdinalIgnoreCase)
            ? "an older version" : app.CurrentVersion;
        string what = outcome.Kind switch
        {
            AppUpdateOutcomeKind.Updated => $"{app.Name}: {from} to {app.AvailableVersion}. {outcome.Words}",
            AppUpdateOutcomeKind.SkippedOpen => $"{app.Name}: still {from}. Skipped because it was open.",
            AppUpdateOutcomeKind.SkippedBattery => $"{app.Name}: still {from}. Waited because the PC was on battery.",
            AppUpdateOutcomeKind.NotReached => $"{app.Name}: still {from}. Not reached before the run stopped.",
            _ => $"{app.Name}: not updated to {app.AvailableVersion}. {outcome.Words}",
        };

        // A null exit code means winget was never run for this app. Example: -1978334975 prints as
        // 0x8A150001 followed by the decimal value in brackets.
        string advanced = outcome.ExitCode is { } code
            ? $"winget upgrade --id {app.Id}: exit code 0x{code:X8} ({code})"
            : $"winget upgrade --id {app.Id}: not run";
        return new HistoryLine(what, advanced);
    }

    /// <summary>The run history entry for a finished app updates run.</summary>
    public static HistoryEntry History(IReadOnlyCollection<AppUpdateAppOutcome> apps, string summary,
        DateTimeOffset when, bool restorePointMade) => new()
    {
        Id = RunHistory.NewId(),
        When = when,
        Kind = HistoryKind.AppUpdates,
        ModuleId = AppAutoUpdateRules.ModuleId,
        Title = AppAutoUpdateRules.Title,
        Summary = summary,
        Succeeded = restorePointMade && apps.All(a => a.Kind != AppUpdateOutcomeKind.Failed),
        Reversible = false,
        UndoFile = null,
        Lines = apps.Select(Line).ToList(),
        Note = restorePointMade ? NoUndoNote : NothingInstalledNote,
    };

    /// <summary>The one sentence a panel puts under its switch naming the last run, or the empty one.</summary>
    public static string LastRunLine(AppUpdatesRunRecord? last) => last is null
        ? "No automatic app updates yet."
        : $"Last time {AutopilotWording.When(last.When)}: {last.Summary}";

    private static string Apps(int count) => count == 1 ? "1 app" : $"{count} apps";
}
