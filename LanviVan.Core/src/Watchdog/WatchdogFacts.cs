using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using LanviVan.Core.BrowserHijack;
using LanviVan.Core.DeepStartup;
using LanviVan.Core.Diagnostics;
using LanviVan.Core.Modules;
using LanviVan.Core.Platform;
using LanviVan.Core.Safety;
using LanviVan.Core.Technician;

namespace LanviVan.Core.Watchdog;

/// <summary>
/// Turns what the live readers found into the facts <see cref="WatchdogRules" /> compares from one
/// run to the next. Every id starts with the group of readers it came from ("registry:",
/// "policy:", ...), so a group that could only be read in part keeps its old records.
/// </summary>
/// <remarks>
/// Only what is stable goes into a fact's value: a signer, a host, a hash. A temperature or a
/// timestamp would change every run and report nothing but noise.
/// </remarks>
internal static class WatchdogFacts
{
    /// <summary>The scope of facts that belong to the whole PC.</summary>
    public const string MachineScope = "machine";

    /// <summary>Areas the registry reader covers (run keys, startup folders, sign-in, redirects, injected files).</summary>
    public static IReadOnlyList<AutorunArea> RegistryAreas { get; } =
        [AutorunArea.RegistryRun, AutorunArea.StartupFolder, AutorunArea.SignIn, AutorunArea.ProgramRedirect, AutorunArea.DllInjection];

    /// <summary>Areas the services and drivers reader covers.</summary>
    public static IReadOnlyList<AutorunArea> ServiceAreas { get; } = [AutorunArea.Service, AutorunArea.Driver];

    /// <summary>Areas the scheduled tasks reader covers.</summary>
    public static IReadOnlyList<AutorunArea> TaskAreas { get; } = [AutorunArea.ScheduledTask];

    /// <summary>Areas the WMI subscriptions reader covers.</summary>
    public static IReadOnlyList<AutorunArea> WmiAreas { get; } = [AutorunArea.WmiSubscription];

    /// <summary>The reader group an area belongs to.</summary>
    public static string GroupOf(AutorunArea area)
        => RegistryAreas.Contains(area) ? "registry"
            : ServiceAreas.Contains(area) ? "services"
            : TaskAreas.Contains(area) ? "tasks"
            : "wmi";

    /// <summary>The group a fact's id starts with.</summary>
    public static string GroupOf(string id)
    {
        var colon = (id ?? string.Empty).IndexOf(':', StringComparison.Ordinal);
        return colon < 0 ? id ?? string.Empty : id![..colon];
    }

    /// <summary>The scope of one person's own settings, the same on every run for the same account.</summary>
    public static string UserScope(InteractiveUser user)
    {
        ArgumentNullException.ThrowIfNull(user);
        return "user:" + (user.Sid ?? user.AccountName).ToLowerInvariant();
    }

    /// <summary>
    /// One fact per autostart entry that is not part of Windows itself, with its signer and the
    /// flags the Deep Startup rules raise. Entries in the person's own registry hive or profile
    /// belong to their scope; the rest to the PC's.
    /// </summary>
    public static IReadOnlyList<StartupFact> Startup(IReadOnlyList<AutorunItem> items, WritableFolders writable, string userScope)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(writable);

        return items
            // Windows' own entries change with its updates; a switched-off entry runs nothing.
            .Where(i => !i.WindowsDefault && i.Enabled)
            .Select(i =>
            {
                var scope = IsPersonal(i.Location) ? userScope : MachineScope;
                var id = $"{GroupOf(i.Area)}:{i.Area}:{i.Location}|{i.Name}".ToLowerInvariant();
                var flags = AutorunRules.Evaluate(i, writable)
                    .Select(f => (f.Flag, f.Reason))
                    .ToList();
                return new StartupFact(scope, id, i.Name, Signer(i), i.Area, flags);
            })
            .ToList();
    }

    /// <summary>
    /// Who vouches for an entry's file: <c>signed:&lt;name&gt;</c>, <c>package</c>, <c>unsigned</c>,
    /// <c>invalid</c>, <c>missing</c>, or <c>unknown</c> when Windows could not say.
    /// </summary>
    private static string Signer(AutorunItem item)
    {
        if (item.File == AutorunFileState.Missing)
        {
            return "missing";
        }

        if (item.PackagedApp)
        {
            return "package";
        }

        return item.Signature.Status switch
        {
            SignatureStatus.Invalid => "invalid",
            _ when item.Signature.IsSigned => "signed:" + item.Signature.FriendlyName,
            SignatureStatus.NotSigned => "unsigned",
            // A check that could not be made is not evidence of anything.
            _ => "unknown",
        };
    }

    /// <summary>
    /// Whether a startup entry's file lost the publisher that signed it: it was signed, and now it
    /// is unsigned, its signature is broken, or someone else signed it.
    /// </summary>
    public static bool IsDegraded(string oldSigner, string newSigner)
    {
        if (oldSigner is null || !oldSigner.StartsWith("signed:", StringComparison.Ordinal))
        {
            return false;
        }

        return newSigner switch
        {
            "unsigned" or "invalid" => true,
            var s when s is not null && s.StartsWith("signed:", StringComparison.Ordinal)
                => !string.Equals(s, oldSigner, StringComparison.OrdinalIgnoreCase),
            // Missing, unknown or a packaged app is not a replaced file.
            _ => false,
        };
    }

    /// <summary>
    /// The browser settings a hijacker changes: forced policies, an unfamiliar search engine,
    /// unfamiliar start pages, proxies, hosts entries that name security, update or search sites,
    /// and a moved hosts folder. A setting that is ordinary gives no fact, so changing to it says nothing.
    /// </summary>
    public static IReadOnlyList<BrowserFact> Browser(
        IReadOnlyList<BrowserHijackModule.PolicyReading> policies,
        IReadOnlyList<BrowserHijackModule.ProfileReading> profiles,
        BrowserHijackModule.ProxyReading proxy,
        BrowserHijackModule.HostsReading hosts,
        string userScope)
    {
        var facts = new List<BrowserFact>();

        foreach (var reading in policies ?? [])
        {
            var scope = reading.Machine ? MachineScope : userScope;
            var recommended = reading.Place.Contains("recommendation", StringComparison.OrdinalIgnoreCase) ? ":recommended" : string.Empty;
            var hits = reading.Firefox ? BrowserPolicyRules.Firefox(reading.Policies) : BrowserPolicyRules.Chromium(reading.Policies);
            foreach (var hit in hits)
            {
                // Extensions pushed only from the browser's own store are how organisations deploy
                // them; worth saying once, not repeating.
                var severity = hit is { Kind: PolicyKind.ForcedExtensions, FromStore: true } ? WatchdogSeverity.Info : WatchdogSeverity.Warning;
                facts.Add(new BrowserFact(scope, $"policy:{reading.Browser}:{hit.Kind}{recommended}".ToLowerInvariant(),
                    Hash(string.Join("\n", hit.Shown)), BrowserChange.ForcedPolicy, reading.Browser, hit.What, severity));
            }
        }

        foreach (var profile in profiles ?? [])
        {
            var start = profile.Start;
            var verdict = StartPages.JudgeSearch(start.SearchUrl);
            if (verdict is SearchVerdict.Unfamiliar or SearchVerdict.PartnerFeed)
            {
                var host = KnownSites.HostOf(start.SearchUrl) ?? start.SearchUrl ?? string.Empty;
                facts.Add(new BrowserFact(userScope, $"search:{profile.Browser}:{profile.Profile}".ToLowerInvariant(),
                    host.ToLowerInvariant(), BrowserChange.SearchEngine, profile.Browser, start.SearchName ?? host, WatchdogSeverity.Warning));
            }

            var pages = StartPages.UnfamiliarPages(start);
            if (pages.Count > 0)
            {
                // A start page can be a person's own choice, so it is said once.
                facts.Add(new BrowserFact(userScope, $"pages:{profile.Browser}:{profile.Profile}".ToLowerInvariant(),
                    Hash(string.Join("\n", pages.Select(p => p.ToLowerInvariant()).Order(StringComparer.Ordinal))),
                    BrowserChange.StartPages, profile.Browser, Words.List(pages, 2), WatchdogSeverity.Info));
            }
        }

        if (proxy?.User is { } user && (user.Enabled && !string.IsNullOrWhiteSpace(user.Server) || !string.IsNullOrWhiteSpace(user.SetupScript)))
        {
            var through = user.Enabled && !string.IsNullOrWhiteSpace(user.Server) ? user.Server! : user.SetupScript!;
            facts.Add(new BrowserFact(userScope, "proxy:user", through.Trim().ToLowerInvariant(), BrowserChange.Proxy,
                "your browsers", through.Trim(), WatchdogSeverity.Warning));
        }

        if (proxy?.WinHttp is { Server: { } server } && !string.IsNullOrWhiteSpace(server))
        {
            facts.Add(new BrowserFact(MachineScope, "winhttp:machine", server.Trim().ToLowerInvariant(), BrowserChange.ServiceProxy,
                "Windows", server.Trim(), WatchdogSeverity.Warning));
        }

        if (hosts is not null)
        {
            if (hosts.Text is { } text)
            {
                foreach (var entry in HostsFile.Read(text).Problems)
                {
                    facts.Add(new BrowserFact(MachineScope, "hosts:" + entry.Name.ToLowerInvariant(), entry.Address,
                        BrowserChange.HostsEntry, "Windows", entry.Name, WatchdogSeverity.Warning));
                }
            }

            if (!string.IsNullOrWhiteSpace(hosts.Redirect))
            {
                facts.Add(new BrowserFact(MachineScope, "hosts:moved", hosts.Redirect.Trim().ToLowerInvariant(),
                    BrowserChange.HostsMoved, "Windows", hosts.Redirect.Trim(), WatchdogSeverity.Warning));
            }
        }

        return facts;
    }

    /// <summary>
    /// A drive in its stable half: the verdict and reasons of <see cref="DriveHealthRules.Assess" />
    /// without what comes and goes (today's temperature) or is watched on its own (wear, errors,
    /// time spent too hot), so the verdict only moves when the drive itself got worse.
    /// </summary>
    public static DriveFact Drive(PhysicalDriveFacts drive)
    {
        ArgumentNullException.ThrowIfNull(drive);

        var stable = drive with
        {
            Nvme = drive.Nvme is { } nvme
                ? nvme with
                {
                    CriticalWarning = (byte)(nvme.CriticalWarning & ~0x02),
                    TemperatureC = null,
                    PercentageUsed = 0,
                    CriticalTemperatureMinutes = 0,
                }
                : null,
            Counters = drive.Counters is { } counters
                ? counters with { TemperatureC = null, WearPercent = null }
                : drive.Counters,
            // 190 and 194 are temperatures.
            Smart = drive.Smart.Where(a => a.Id is not (190 or DriveHealthRules.Temperature)).ToList(),
        };
        var assessment = DriveHealthRules.Assess(stable);

        long uncorrected = 0;
        void Add(long? value)
        {
            if (value is > 0)
            {
                uncorrected = uncorrected > long.MaxValue - value.Value ? long.MaxValue : uncorrected + value.Value;
            }
        }

        Add(drive.Nvme is { } n ? (long)Math.Min(n.MediaErrors, long.MaxValue) : null);
        Add(drive.Counters?.ReadErrorsUncorrected);
        Add(drive.Counters?.WriteErrorsUncorrected);
        // 187 is the drive's own count of errors it reported as uncorrectable.
        Add(drive.Smart.FirstOrDefault(a => a.Id == DriveHealthRules.ReportedUncorrectable)?.Raw);

        return new DriveFact(
            drive.DeviceId,
            drive.Name,
            assessment.Verdict,
            assessment.Reasons,
            DriveHealthRules.Wear(drive),
            uncorrected,
            drive.Nvme?.CriticalTemperatureMinutes ?? 0);
    }

    /// <summary>How bad a verdict is, for telling a worse one from a better one.</summary>
    public static int Rank(DriveVerdict verdict) => verdict switch
    {
        DriveVerdict.BackUpNow => 2,
        DriveVerdict.Watch => 1,
        // Good, and a drive that says too little to judge.
        _ => 0,
    };

    /// <summary>The Windows updates that installed, the way the crash check counts them: no definition updates.</summary>
    public static IReadOnlyList<InstalledUpdate> InstalledUpdates(IReadOnlyList<UpdateHistoryEntry> updates)
        => (updates ?? [])
            .Where(e => e.Operation == UpdateOperation.Installation
                        && e.Result is UpdateResult.Succeeded or UpdateResult.SucceededWithErrors
                        && !e.IsDefinitionUpdate)
            .Select(e => new InstalledUpdate(e.When.ToUniversalTime(), e.Title, string.IsNullOrWhiteSpace(e.Kb) ? null : e.Kb))
            .ToList();

    /// <summary>
    /// The updates crashes followed: crashes within a week of an update, with none in the two weeks
    /// before it (<see cref="CrashEvidence.MarkAfterUpdates" />), counted per update.
    /// </summary>
    public static CrashRead Crashes(IReadOnlyList<CrashIncident> incidents, IReadOnlyList<InstalledUpdate> installs, DateTime sinceUtc)
    {
        ArgumentNullException.ThrowIfNull(incidents);
        CrashEvidence.MarkAfterUpdates(incidents, installs ?? [], sinceUtc);

        var updates = incidents
            .Where(i => i.AfterUpdate is not null)
            .GroupBy(i => i.AfterUpdate!)
            .Select(g => new UpdateCrashFact(
                UpdateId(g.Key),
                g.Key.Kb!,
                g.Key.WhenUtc,
                g.Count(),
                g.Count(i => i.IsBlueScreen)))
            .ToList();
        DateTime? last = incidents.Count == 0 ? null : incidents.Max(i => i.WhenUtc);
        return new CrashRead(updates, last, incidents.Count);
    }

    /// <summary>An update's id: its KB number, or a fingerprint of its title, with when it installed.</summary>
    private static string UpdateId(InstalledUpdate update)
        => ((update.Kb ?? "update-" + Hash(update.Title)) + "@" + update.WhenUtc.ToString("yyyyMMddHHmm", CultureInfo.InvariantCulture))
            .ToLowerInvariant();

    /// <summary>A short, stable fingerprint of some text.</summary>
    public static string Hash(string text)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty)))[..16].ToLowerInvariant();

    /// <summary>Whether a location is in one person's own registry hive or profile.</summary>
    private static bool IsPersonal(string location)
        => location.StartsWith("HKCU", StringComparison.OrdinalIgnoreCase)
           || location.StartsWith(@"HKU\", StringComparison.OrdinalIgnoreCase)
           || location.StartsWith("HKEY_CURRENT_USER", StringComparison.OrdinalIgnoreCase)
           || location.StartsWith(@"HKEY_USERS\", StringComparison.OrdinalIgnoreCase)
           || location.Contains(@"\AppData\", StringComparison.OrdinalIgnoreCase);
}
