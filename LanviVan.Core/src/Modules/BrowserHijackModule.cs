using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using LanviVan.Core.Abstractions;
using LanviVan.Core.BrowserHijack;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;
using LanviVan.Core.Safety;
using Microsoft.Win32;

namespace LanviVan.Core.Modules;

/// <summary>
/// Looks at every place a browser can be pointed somewhere it was not asked to go: forced browser
/// policies, the search engine and start pages, the proxy, DNS servers, the hosts file, browser
/// shortcuts and programs that open a browser at sign-in.
/// </summary>
/// <remarks>
/// <para>
/// What it can put right safely it offers to: forced policies, hosts lines that block or redirect
/// security, update and search sites, the user's proxy and the hijacking part of a browser
/// shortcut. Each is backed up first, registry keys as .reg files and files as copies, and undo
/// puts the backups back.
/// </para>
/// <para>
/// The search engine and start pages are only explained, since the browser guards its own
/// settings; the WinHTTP proxy and a moved hosts folder are explained as well. On a PC managed by
/// an organisation, policies are expected and are left to it.
/// </para>
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class BrowserHijackModule : IToolModule
{
    /// <summary>One place browser policies were found, and what it holds.</summary>
    /// <param name="Browser">The browser they apply to.</param>
    /// <param name="Place">Who they apply to, in words: "for everyone on this computer", "for Sam".</param>
    /// <param name="Path">The registry key (<c>HKLM\…</c>, <c>HKU\…</c>, <c>HKCU\…</c>) or the policies.json file.</param>
    /// <param name="Machine">Set for the machine-wide policy keys and for a policies.json file in the browser's program folder.</param>
    /// <param name="Firefox">Whether the policies follow Firefox's names rather than Chromium's.</param>
    /// <param name="Policies">Everything set there.</param>
    public sealed record PolicyReading(string Browser, string Place, string Path, bool Machine, bool Firefox, PolicyTree Policies);

    /// <summary>One browser profile and what it opens and searches with.</summary>
    public sealed record ProfileReading(string Browser, string Profile, StartSettings Start, IReadOnlyList<string> UserJsOverrides);

    /// <summary>The proxies: the user's own, the flags of their connection settings (null when unreadable), and the machine's WinHTTP one.</summary>
    public sealed record ProxyReading(NetworkResetModule.UserProxy? User, int? Flags, NetworkResetModule.WinHttpProxy? WinHttp);

    /// <summary>The DNS servers of one connected adapter.</summary>
    public sealed record DnsReading(string Adapter, IReadOnlyList<string> Servers);

    /// <summary>
    /// The hosts file: its text (null when it exists but could not be read), the hash of its bytes,
    /// what stands in the way of changing it, and where Windows was told to look instead.
    /// </summary>
    public sealed record HostsReading(string Path, string? Text, string? Hash, string? Problem, string? Redirect);

    /// <summary>A shortcut that opens a browser, and whether it is one this tool may repair.</summary>
    public sealed record ShortcutReading(string Path, string Place, string Browser, string? Arguments, bool Repairable);

    /// <summary>A startup program or scheduled task that opens a browser, or a website through the default one.</summary>
    public sealed record LaunchReading(string Name, string Where, string Browser, string? Arguments, bool ViaDefaultBrowser);

    /// <summary>Everything read in one check, handed to <see cref="BuildPlan"/>.</summary>
    internal sealed record HijackReadings(
        ManagementState Management,
        string UserRegistryPrefix,
        IReadOnlyList<PolicyReading> Policies,
        IReadOnlyList<ProfileReading> Profiles,
        ProxyReading Proxy,
        IReadOnlyList<DnsReading> Dns,
        HostsReading Hosts,
        IReadOnlyList<ShortcutReading> Shortcuts,
        IReadOnlyList<LaunchReading> Launches);

    /// <summary>What was found and what can be put right.</summary>
    internal sealed record HijackPlan(string Summary, IReadOnlyList<Finding> Findings, IReadOnlyList<PlannedChange> Changes);

    // The fixes, as carried in PlannedChange.State.
    internal sealed record PolicyFix(string Browser, string Place, string Path, IReadOnlyList<string> Names);
    internal sealed record HostsFix(string Path, string Hash, int Line, string Name);
    internal sealed record ProxyFix(string InternetSettingsKey);
    internal sealed record ShortcutFix(string Path, string Cleaned);

    /// <summary>One backup undo puts back: a .reg file to import, or a copy of a file to restore.</summary>
    internal sealed record RestoreItem(bool Registry, string Backup, string? Original);

    private const string PoliciesGroup = "Browser policies";
    private const string ProfilesGroup = "Search and start pages";
    private const string ProxyGroup = "Proxy";
    private const string DnsGroup = "DNS servers";
    private const string HostsGroup = "Hosts file";
    private const string ShortcutsGroup = "Shortcuts and startup";

    /// <summary>
    /// ChangeKind has no kind for editing a file; these take parts out of one, which is nearest to
    /// deleting. Info would mark them as no change at all.
    /// </summary>
    private const ChangeKind FileEdit = ChangeKind.DeleteFile;

    public string Id => "browser-hijack";
    public string Name => "Browser Hijack Check";
    public ToolCategory Category => ToolCategory.Security;
    public string Description =>
        "Checks whether something has taken over your browsers: forced settings, a strange search engine or start page, " +
        "a proxy, the hosts file and browser shortcuts. It can put most of them right, after a backup.";

    /// <summary>It edits policies, the hosts file, the proxy and shortcuts, always after a backup.</summary>
    public RiskLevel RiskLevel => RiskLevel.Medium;
    public bool IncludeInTuneUp => false;
    public bool SupportsUndo => true;

    public bool IsAvailable(out string? unavailableReason)
    {
        // Policies under HKLM, the hosts file and the machine's shortcuts need administrator rights.
        if (!ElevationService.IsElevated())
        {
            unavailableReason = "Browser Hijack Check needs to run as administrator.";
            return false;
        }
        unavailableReason = null;
        return true;
    }

    public async Task<AnalysisResult> AnalyzeAsync(ModuleContext context, CancellationToken cancellationToken)
    {
        var warnings = new List<string>();
        var readings = await Task.Run(() => Read(context, warnings, cancellationToken), cancellationToken).ConfigureAwait(false);
        var plan = BuildPlan(readings);
        context.Report(Id, "Done", 100);
        return new AnalysisResult
        {
            ModuleId = Id,
            Summary = plan.Summary,
            Findings = plan.Findings,
            Changes = plan.Changes,
            Warnings = warnings,
        };
    }

    /// <summary>Reads every place, for the signed-in user as well as the machine.</summary>
    private HijackReadings Read(ModuleContext context, List<string> warnings, CancellationToken ct)
    {
        var user = UserContext.Resolve(context.Logger);
        if (!user.IsUsable)
            warnings.Add($"Could not reach {user.AccountName}'s own registry settings, so their own policies and proxy were not checked.");

        context.Report(Id, "Checking whether an organisation manages this PC", 5);
        var management = DeviceManagement.Read();
        context.Report(Id, "Reading browser policies", 15);
        var policies = HijackReaders.ReadPolicies(user, warnings);
        ct.ThrowIfCancellationRequested();
        context.Report(Id, "Reading search engines and start pages", 30);
        var profiles = HijackReaders.ReadProfiles(user, warnings, ct);
        context.Report(Id, "Reading the proxy and DNS settings", 45);
        var proxy = HijackReaders.ReadProxy(context, user);
        var dns = HijackReaders.ReadDns();
        context.Report(Id, "Reading the hosts file", 55);
        var hosts = HijackReaders.ReadHosts();
        ct.ThrowIfCancellationRequested();
        context.Report(Id, "Reading browser shortcuts", 65);
        var shortcuts = HijackReaders.ReadShortcuts(user, warnings, ct);
        context.Report(Id, "Reading what starts at sign-in", 80);
        var launches = HijackReaders.ReadStartup(context, user, warnings, ct);

        return new HijackReadings(management, user.RegistryPrefix, policies, profiles, proxy, dns, hosts, shortcuts, launches);
    }

    // ---------------------------------------------------------------------
    // Judging what was read
    // ---------------------------------------------------------------------

    /// <summary>Turns the readings into findings, and into the changes this tool can make.</summary>
    internal static HijackPlan BuildPlan(HijackReadings r)
    {
        var findings = new List<Finding>();
        var changes = new List<PlannedChange>();
        var signs = 0;

        if (r.Management.IsManaged)
        {
            findings.Add(new Finding
            {
                Group = PoliciesGroup,
                Label = "Managed by an organisation",
                Value = "Yes",
                Severity = FindingSeverity.Info,
                Note = r.Management.Describe() + " Browser policies are expected here, so they are shown but left to the organisation.",
            });
        }

        signs += AddPolicies(r, findings, changes);
        signs += AddProfiles(r.Profiles, findings);
        signs += AddProxy(r.Proxy, r.UserRegistryPrefix, findings, changes);
        AddDns(r.Dns, findings);
        signs += AddHosts(r.Hosts, findings, changes);
        signs += AddShortcuts(r.Shortcuts, r.Launches, findings, changes);

        var summary = signs == 0
            ? "No signs of a browser hijack were found."
            : $"Found {Words.Count(signs, "sign", "signs")} that something may have taken over your browsers."
              + (changes.Count > 0 ? " Review the changes below; each is backed up first." : "");
        return new HijackPlan(summary, findings, changes);
    }

    private static int AddPolicies(HijackReadings r, List<Finding> findings, List<PlannedChange> changes)
    {
        var signs = 0;
        foreach (var reading in r.Policies)
        {
            var hits = reading.Firefox ? BrowserPolicyRules.Firefox(reading.Policies) : BrowserPolicyRules.Chromium(reading.Policies);
            var others = BrowserPolicyRules.Others(reading.Policies, hits);
            var forced = new List<PolicyHit>();
            foreach (var hit in hits)
            {
                // Extensions forced from the browser's own store are how organisations and some
                // security programs install theirs; everything else forced is a hijack sign.
                var warning = !r.Management.IsManaged && !(hit.Kind == PolicyKind.ForcedExtensions && hit.FromStore);
                if (warning) forced.Add(hit);
                findings.Add(new Finding
                {
                    Group = PoliciesGroup,
                    Label = $"{reading.Browser}: forced {hit.What}",
                    Value = string.Join(", ", hit.Shown),
                    Severity = warning ? FindingSeverity.Warning : FindingSeverity.Info,
                    Note = warning
                        ? $"Set {reading.Place}, so it cannot be changed in {reading.Browser}'s own settings. Browser hijackers do this."
                        : $"Set {reading.Place}.",
                    Detail = $"{reading.Path}: {string.Join(", ", hit.Names)}",
                });
            }
            if (others.Count > 0)
            {
                findings.Add(new Finding
                {
                    Group = PoliciesGroup,
                    Label = $"{reading.Browser}: other policies",
                    Value = Words.Count(others.Count, "policy", "policies"),
                    Severity = FindingSeverity.Info,
                    Note = $"Set {reading.Place}. These do not change where the browser goes.",
                    Detail = $"{reading.Path}: {string.Join(", ", others)}",
                });
            }
            if (forced.Count == 0) continue;

            signs += forced.Count;
            var names = forced.SelectMany(h => h.Names).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            changes.Add(new PlannedChange
            {
                Kind = reading.Path.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? FileEdit : ChangeKind.RegistryWrite,
                Description = $"Remove the {Words.List(forced.Select(h => h.What).ToList())} forced on {reading.Browser} {reading.Place}.",
                Target = $"{reading.Path}: {string.Join(", ", names)}",
                Group = PoliciesGroup,
                IsReversible = true,
                Selected = true,
                Suggested = true,
                State = new PolicyFix(reading.Browser, reading.Place, reading.Path, names),
            });
        }
        return signs;
    }

    private static int AddProfiles(IReadOnlyList<ProfileReading> profiles, List<Finding> findings)
    {
        var signs = 0;
        foreach (var p in profiles)
        {
            var name = $"{p.Browser} ({p.Profile})";
            var verdict = StartPages.JudgeSearch(p.Start.SearchUrl);
            var engine = p.Start.SearchName ?? KnownSites.HostOf(p.Start.SearchUrl) ?? p.Start.SearchUrl;
            if (verdict is SearchVerdict.PartnerFeed or SearchVerdict.Unfamiliar)
            {
                signs++;
                findings.Add(new Finding
                {
                    Group = ProfilesGroup,
                    Label = name + ": search engine",
                    Value = engine ?? "Unknown",
                    Severity = FindingSeverity.Warning,
                    Note = verdict == SearchVerdict.PartnerFeed
                        ? $"Searches go to {KnownSites.SearchEngineName(p.Start.SearchUrl)} through a partner feed, the way bundled toolbars earn from your searches. To put it back, open {p.Browser}'s settings, then Search engine, and choose the one you want."
                        : $"{AppInfo.Name} does not recognise this search engine. Hijackers swap in their own to show you their adverts. To put it back, open {p.Browser}'s settings, then Search engine, and choose the one you want.",
                    Detail = p.Start.SearchUrl,
                });
            }

            var pages = StartPages.UnfamiliarPages(p.Start);
            if (pages.Count > 0)
            {
                signs++;
                findings.Add(new Finding
                {
                    Group = ProfilesGroup,
                    Label = name + ": opens at start",
                    Value = string.Join(", ", pages),
                    Severity = FindingSeverity.Warning,
                    Note = $"That is fine if you chose it. If not, open {p.Browser}'s settings, then On startup, and remove it.",
                    Detail = $"Homepage {p.Start.Homepage ?? "(new tab page)"}; start-up pages {string.Join(", ", p.Start.StartupPages)}",
                });
            }

            if (p.UserJsOverrides.Count > 0)
            {
                signs++;
                findings.Add(new Finding
                {
                    Group = ProfilesGroup,
                    Label = name + ": settings pinned in user.js",
                    Value = Words.Count(p.UserJsOverrides.Count, "setting", "settings"),
                    Severity = FindingSeverity.Warning,
                    Note = "A user.js file in the profile sets these every time Firefox starts, so changing them in Firefox does not last. If you did not write it, remove those lines from user.js.",
                    Detail = string.Join("; ", p.UserJsOverrides),
                });
            }

            if (verdict is SearchVerdict.BrowserDefault or SearchVerdict.Familiar && pages.Count == 0 && p.UserJsOverrides.Count == 0)
            {
                findings.Add(new Finding
                {
                    Group = ProfilesGroup,
                    Label = name,
                    Value = verdict == SearchVerdict.Familiar && engine is not null ? "Searches with " + engine : "Nothing unusual",
                    Severity = FindingSeverity.Good,
                });
            }
        }
        return signs;
    }

    private static int AddProxy(ProxyReading proxy, string userPrefix, List<Finding> findings, List<PlannedChange> changes)
    {
        var signs = 0;
        var user = proxy.User;
        // The connection blob is what WinINET obeys, so its flags count as well as the plain values.
        var flagged = proxy.Flags is { } flags && (flags & (ConnectionSettings.ProxyServer | ConnectionSettings.SetupScript)) != 0;
        if (user is not null && (user.Enabled || user.SetupScript is not null || flagged))
        {
            signs++;
            var shown = user.Enabled || ((proxy.Flags ?? 0) & ConnectionSettings.ProxyServer) != 0
                ? user.Server ?? "a proxy server"
                : "the setup script " + (user.SetupScript ?? "(not named)");
            findings.Add(new Finding
            {
                Group = ProxyGroup,
                Label = "Your proxy",
                Value = shown,
                Severity = FindingSeverity.Warning,
                Note = "Your browsing goes through another server first. Adware does this to watch or change the pages you see. If you did not set this up, and no VPN or filtering program needs it, switch it off.",
                Detail = $"ProxyEnable={(user.Enabled ? 1 : 0)}, ProxyServer={user.Server ?? "(none)"}, AutoConfigURL={user.SetupScript ?? "(none)"}, connection flags {proxy.Flags?.ToString() ?? "unreadable"}",
            });
            changes.Add(new PlannedChange
            {
                Kind = ChangeKind.RegistryWrite,
                Description = "Switch your proxy off, so your browsing connects directly.",
                Target = $@"{userPrefix}\{NetworkResetModule.InternetSettingsKey}: ProxyEnable=0, AutoConfigURL removed, proxy and setup script off in DefaultConnectionSettings",
                Group = ProxyGroup,
                IsReversible = true,
                // A VPN or filtering program may need it, so it is suggested but not ticked.
                Selected = false,
                Suggested = true,
                State = new ProxyFix($@"{userPrefix}\{NetworkResetModule.InternetSettingsKey}"),
            });
        }
        else if (user is not null)
        {
            findings.Add(new Finding { Group = ProxyGroup, Label = "Your proxy", Value = "None", Severity = FindingSeverity.Good });
        }

        if (proxy.WinHttp?.Server is { } server)
        {
            signs++;
            findings.Add(new Finding
            {
                Group = ProxyGroup,
                Label = "Proxy for Windows services",
                Value = server,
                Severity = FindingSeverity.Warning,
                Note = "Windows services such as Windows Update go through another server first. Fine at work; at home, if you did not set this up, Network Reset can make them connect directly.",
                Detail = $"WinHTTP proxy {server}, bypass {proxy.WinHttp.Bypass ?? "(none)"}",
            });
        }
        return signs;
    }

    private static void AddDns(IReadOnlyList<DnsReading> dns, List<Finding> findings)
    {
        foreach (var adapter in dns)
        {
            findings.Add(new Finding
            {
                Group = DnsGroup,
                Label = adapter.Adapter,
                Value = adapter.Servers.Count == 0 ? "None" : string.Join(", ", adapter.Servers),
                Severity = FindingSeverity.Info,
                Note = "The servers that turn website names into addresses. Usually your router or internet provider; if you do not recognise them, Network Reset can help.",
            });
        }
    }

    private static int AddHosts(HostsReading hosts, List<Finding> findings, List<PlannedChange> changes)
    {
        var signs = 0;
        if (hosts.Redirect is not null)
        {
            signs++;
            findings.Add(new Finding
            {
                Group = HostsGroup,
                Label = "Where Windows reads website addresses",
                Value = hosts.Redirect,
                Severity = FindingSeverity.Warning,
                Note = "Windows has been told to read its hosts file from a different folder. Malware does this to hide its changes. Setting it back is a job for a technician.",
                Detail = $@"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\DataBasePath = {hosts.Redirect}",
            });
        }

        if (hosts.Text is null)
        {
            findings.Add(new Finding
            {
                Group = HostsGroup,
                Label = "Hosts file",
                Value = "Could not be read",
                Severity = FindingSeverity.Info,
                Detail = $"{hosts.Path}: {hosts.Problem}",
            });
            return signs;
        }

        var problems = HostsFile.Read(hosts.Text).Problems;
        foreach (var entry in problems)
        {
            signs++;
            findings.Add(new Finding
            {
                Group = HostsGroup,
                Label = entry.Name,
                Value = entry.Blocks ? "Blocked" : "Sent to " + entry.Address,
                Severity = FindingSeverity.Warning,
                Note = entry.Reason,
                Detail = $"{hosts.Path}, line {entry.Line + 1}" + (entry.Section is null ? "" : $", in the part {entry.Section} keeps"),
            });
            // Lines are offered for removal only when the file could be read whole and as text.
            if (hosts.Problem is null && hosts.Hash is not null)
            {
                changes.Add(new PlannedChange
                {
                    Kind = FileEdit,
                    Description = $"Remove {entry.Name} from the hosts file, so it goes to the real site again.",
                    Target = $"{hosts.Path}, line {entry.Line + 1}",
                    Group = HostsGroup,
                    IsReversible = true,
                    Selected = true,
                    Suggested = true,
                    State = new HostsFix(hosts.Path, hosts.Hash, entry.Line, entry.Name),
                });
            }
        }
        if (problems.Count == 0)
            findings.Add(new Finding
            {
                Group = HostsGroup,
                Label = "Hosts file",
                Value = hosts.Problem ?? "Nothing blocked or redirected",
                Severity = FindingSeverity.Good,
            });
        return signs;
    }

    private static int AddShortcuts(IReadOnlyList<ShortcutReading> shortcuts, IReadOnlyList<LaunchReading> launches,
        List<Finding> findings, List<PlannedChange> changes)
    {
        var signs = 0;
        foreach (var s in shortcuts)
        {
            var review = BrowserLaunch.Review(s.Arguments);
            if (!review.HasHijack) continue;
            signs++;
            findings.Add(new Finding
            {
                Group = ShortcutsGroup,
                Label = $"{s.Browser} shortcut ({s.Place})",
                Value = string.Join(" ", review.Hijacks.Select(h => h.Raw)),
                Severity = FindingSeverity.Warning,
                Note = string.Join(" ", review.Hijacks.Select(h => h.Reason).Distinct())
                       + (s.Repairable ? "" : $" {AppInfo.Name} does not change shortcuts on the {s.Place}; delete this one and make a new one from the Start menu."),
                Detail = $"{s.Path}: {s.Arguments}",
            });
            if (s.Repairable)
            {
                changes.Add(new PlannedChange
                {
                    Kind = FileEdit,
                    Description = $"Take the added parts out of the {s.Browser} shortcut in the {s.Place}.",
                    Target = $"{s.Path}: arguments \"{review.Cleaned}\"",
                    Group = ShortcutsGroup,
                    IsReversible = true,
                    Selected = true,
                    Suggested = true,
                    State = new ShortcutFix(s.Path, review.Cleaned),
                });
            }
        }

        foreach (var l in launches)
        {
            var review = BrowserLaunch.Review(l.Arguments);
            if (!review.HasHijack && !l.ViaDefaultBrowser) continue;
            signs++;
            findings.Add(new Finding
            {
                Group = ShortcutsGroup,
                Label = l.Name,
                Value = $"Opens {l.Browser} at sign-in",
                Severity = FindingSeverity.Warning,
                Note = string.Join(" ", review.Hijacks.Select(h => h.Reason).Distinct())
                       + " If you did not set this up, switch it off in Startup Manager.",
                Detail = $"{l.Where}: {l.Arguments}",
            });
        }
        return signs;
    }

    // ---------------------------------------------------------------------
    // Applying the ticked changes
    // ---------------------------------------------------------------------

    public async Task<ExecutionResult> ExecuteAsync(ModuleContext context, AnalysisResult analysis, CancellationToken cancellationToken)
    {
        var selected = analysis.Changes.Where(c => c.Selected && c.State is not null).ToList();
        if (selected.Count == 0)
            return new ExecutionResult { ModuleId = Id, Succeeded = true, Summary = "Nothing was selected, so nothing was changed." };

        var restore = new List<RestoreItem>();
        var errors = new List<string>();
        var done = new List<string>();
        var applied = 0;
        string? fileBackups = null;
        string FileBackups() => fileBackups ??= LogPaths.NewBackupFolder(DateTimeOffset.Now, Id);

        var policyFixes = selected.Select(c => c.State).OfType<PolicyFix>().ToList();
        var proxyFixes = selected.Select(c => c.State).OfType<ProxyFix>().ToList();
        var hostsFixes = selected.Select(c => c.State).OfType<HostsFix>().ToList();
        var shortcutFixes = selected.Select(c => c.State).OfType<ShortcutFix>().ToList();

        var repaired = 0;
        var cancelled = false;
        // A stop once something was changed ends the run here, so the undo for it is kept.
        try
        {
            foreach (var fix in policyFixes)
            {
                cancellationToken.ThrowIfCancellationRequested();
                context.Report(Id, $"Removing forced {fix.Browser} settings", 20, fix.Path);
                var ok = fix.Path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                    ? RemoveJsonPolicies(context, fix, FileBackups(), restore, errors)
                    : await RemoveRegistryPolicies(context, fix, restore, errors, cancellationToken).ConfigureAwait(false);
                if (ok) { applied++; done.Add($"Removed the forced settings on {fix.Browser} {fix.Place}."); }
            }

            foreach (var fix in proxyFixes)
            {
                cancellationToken.ThrowIfCancellationRequested();
                context.Report(Id, "Switching the proxy off", 45);
                if (await SwitchProxyOff(context, fix, restore, errors, cancellationToken).ConfigureAwait(false))
                { applied++; done.Add("Switched your proxy off."); }
            }

            if (hostsFixes.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                context.Report(Id, "Removing lines from the hosts file", 65);
                var path = hostsFixes[0].Path;
                var outcome = RemoveHostsLines(path, hostsFixes[0].Hash, hostsFixes.Select(f => (f.Line, f.Name)), FileBackups());
                if (outcome.Error is not null)
                {
                    errors.Add(outcome.Error);
                    context.Logger.Warning("Did not change the hosts file", Id, outcome.Error);
                }
                else
                {
                    applied += hostsFixes.Count;
                    restore.Add(new RestoreItem(false, outcome.Backup!, path));
                    done.Add($"Removed {Words.Count(hostsFixes.Count, "entry", "entries")} from the hosts file.");
                    context.Logger.Action("Removed entries from the hosts file", Id, "edit " + path,
                        string.Join(", ", hostsFixes.Select(f => f.Name)), path: outcome.Backup, detail: "backup kept");
                }
            }

            foreach (var fix in shortcutFixes)
            {
                cancellationToken.ThrowIfCancellationRequested();
                context.Report(Id, "Repairing browser shortcuts", 85, fix.Path);
                if (RepairShortcut(context, fix, FileBackups(), restore, errors)) repaired++;
            }
        }
        catch (OperationCanceledException) when (restore.Count > 0)
        {
            cancelled = true;
        }

        applied += repaired;
        if (repaired > 0) done.Add($"Repaired {Words.Count(repaired, "browser shortcut", "browser shortcuts")}.");

        context.Report(Id, "Done", 100);
        return new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = errors.Count == 0,
            Summary = done.Count > 0 ? string.Join(" ", done) + " Restart your browsers to see the difference." : "Nothing was changed.",
            ChangesApplied = applied,
            ChangesSkipped = selected.Count - applied,
            Errors = errors,
            WasCancelled = cancelled,
            Undo = restore.Count == 0 ? null : new UndoToken
            {
                ModuleId = Id,
                CreatedUtc = DateTimeOffset.UtcNow,
                Description = "Put back the browser settings Browser Hijack Check changed",
                BackupPaths = restore.Select(r => r.Backup).ToList(),
                PayloadJson = JsonSerializer.Serialize(restore),
            },
        };
    }

    private async Task<bool> RemoveRegistryPolicies(ModuleContext context, PolicyFix fix, List<RestoreItem> restore,
        List<string> errors, CancellationToken cancellationToken)
    {
        // Nothing is removed unless the key was saved first.
        var backup = await context.RegistryBackup.ExportAsync(fix.Path, Id, cancellationToken).ConfigureAwait(false);
        if (!backup.Succeeded)
        {
            errors.Add($"The forced {fix.Browser} settings were left alone, because they could not be backed up first.");
            return false;
        }
        if (backup.BackupPath is null) return false; // the key is already gone

        try
        {
            using var key = OpenKey(fix.Path, writable: true);
            if (key is null)
            {
                errors.Add($"Could not open {fix.Path} to remove the forced {fix.Browser} settings.");
                return false;
            }
            foreach (var name in fix.Names)
            {
                // A policy is a value, or a subkey for lists and objects.
                if (key.GetValue(name) is not null) key.DeleteValue(name, throwOnMissingValue: false);
                else if (key.GetSubKeyNames().Contains(name, StringComparer.OrdinalIgnoreCase)) key.DeleteSubKeyTree(name, throwOnMissingSubKey: false);
            }
            restore.Add(new RestoreItem(true, backup.BackupPath, null));
            context.Logger.Action($"Removed forced {fix.Browser} settings", Id, $"delete {string.Join(", ", fix.Names)} under {fix.Path}",
                "removed", path: backup.BackupPath, detail: "backup kept");
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Some values may have gone before the failure, so the backup is still kept for undo.
            restore.Add(new RestoreItem(true, backup.BackupPath, null));
            errors.Add($"Could not remove the forced {fix.Browser} settings: {ex.Message}");
            return false;
        }
    }

    private bool RemoveJsonPolicies(ModuleContext context, PolicyFix fix, string backupFolder, List<RestoreItem> restore, List<string> errors)
    {
        try
        {
            var backup = BackUpFile(fix.Path, backupFolder);
            var root = JsonNode.Parse(File.ReadAllText(fix.Path), documentOptions: new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
            });
            if (root?["policies"] is not JsonObject policies)
            {
                errors.Add($"{fix.Path} no longer holds policies, so nothing was changed.");
                return false;
            }
            foreach (var name in fix.Names)
            {
                var actual = policies.Select(p => p.Key).FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
                if (actual is not null) policies.Remove(actual);
            }
            File.WriteAllText(fix.Path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            restore.Add(new RestoreItem(false, backup, fix.Path));
            context.Logger.Action($"Removed forced {fix.Browser} settings", Id, $"remove {string.Join(", ", fix.Names)} from {fix.Path}",
                "removed", path: backup, detail: "backup kept");
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            errors.Add($"Could not change {fix.Path}: {ex.Message}");
            return false;
        }
    }

    private async Task<bool> SwitchProxyOff(ModuleContext context, ProxyFix fix, List<RestoreItem> restore,
        List<string> errors, CancellationToken cancellationToken)
    {
        var backup = await context.RegistryBackup.ExportAsync(fix.InternetSettingsKey, Id, cancellationToken).ConfigureAwait(false);
        if (!backup.Succeeded || backup.BackupPath is null)
        {
            errors.Add("The proxy was left on, because its settings could not be backed up first.");
            return false;
        }
        try
        {
            using var settings = OpenKey(fix.InternetSettingsKey, writable: true);
            using var connections = settings?.OpenSubKey("Connections", writable: true);
            if (settings is null)
            {
                errors.Add("Could not open the proxy settings to switch the proxy off.");
                return false;
            }
            settings.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
            // The check flags a setup script on its own, so it goes too; the backup brings it back.
            settings.DeleteValue("AutoConfigURL", throwOnMissingValue: false);
            // The connection blob is what WinINET really obeys; a blob that is not one is left alone.
            if (ConnectionSettings.WithoutProxy(connections?.GetValue("DefaultConnectionSettings") as byte[]) is { } blob)
                connections!.SetValue("DefaultConnectionSettings", blob, RegistryValueKind.Binary);
            restore.Add(new RestoreItem(true, backup.BackupPath, null));
            context.Logger.Action("Switched the proxy off", Id, $@"set ProxyEnable=0, remove AutoConfigURL and clear proxy flags under {fix.InternetSettingsKey}",
                "done", path: backup.BackupPath, detail: "backup kept");
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            restore.Add(new RestoreItem(true, backup.BackupPath, null));
            errors.Add("Could not switch the proxy off: " + ex.Message);
            return false;
        }
    }

    private bool RepairShortcut(ModuleContext context, ShortcutFix fix, string backupFolder, List<RestoreItem> restore, List<string> errors)
    {
        try
        {
            var backup = BackUpFile(fix.Path, backupFolder);
            ShellLink.SetArguments(fix.Path, fix.Cleaned);
            restore.Add(new RestoreItem(false, backup, fix.Path));
            context.Logger.Action("Repaired a browser shortcut", Id, $"set arguments of {fix.Path} to \"{fix.Cleaned}\"",
                "done", path: backup, detail: "backup kept");
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or COMException)
        {
            errors.Add($"Could not repair {Path.GetFileName(fix.Path)}: {ex.Message}");
            return false;
        }
    }

    /// <summary>The outcome of editing the hosts file: the backup made, or why nothing was changed.</summary>
    internal sealed record HostsEditOutcome(string? Backup, string? Error);

    /// <summary>
    /// Removes the named entries from the hosts file, keeping its encoding and every other line as it
    /// was. Nothing is written when the file changed since it was checked, or when it could not be
    /// backed up first.
    /// </summary>
    internal static HostsEditOutcome RemoveHostsLines(string path, string expectedHash,
        IEnumerable<(int Line, string Name)> remove, string backupFolder)
    {
        try
        {
            var bytes = File.ReadAllBytes(path);
            // Line numbers only mean anything in the file as it was read.
            if (!string.Equals(HashOf(bytes), expectedHash, StringComparison.OrdinalIgnoreCase))
                return new HostsEditOutcome(null, "The hosts file changed after the check, so it was left alone. Run the check again.");
            var (text, encoding, error) = DecodeHosts(bytes);
            if (error is not null) return new HostsEditOutcome(null, error);

            var backup = BackUpFile(path, backupFolder);
            var edited = HostsFile.RemoveEntries(text, remove);
            var attributes = File.GetAttributes(path);
            // Hijackers often make the file read-only so it cannot be put right; the flag is put
            // back once the file is written.
            if ((attributes & FileAttributes.ReadOnly) != 0) File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
            try
            {
                File.WriteAllBytes(path, [.. encoding.GetPreamble(), .. encoding.GetBytes(edited)]);
            }
            finally
            {
                File.SetAttributes(path, attributes);
            }
            return new HostsEditOutcome(backup, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new HostsEditOutcome(null, "Could not change the hosts file: " + ex.Message);
        }
    }

    /// <summary>Copies a file into the backup folder under a name of its own, and returns the copy's path.</summary>
    private static string BackUpFile(string path, string backupFolder)
    {
        Directory.CreateDirectory(backupFolder);
        var copy = Path.Combine(backupFolder, $"{DateTime.Now:HHmmssfff}-{LogPaths.Sanitize(Path.GetFileName(path))}");
        File.Copy(path, copy, overwrite: false);
        return copy;
    }

    /// <summary>Opens a key written with a hive abbreviation, in the 64-bit view the browsers read.</summary>
    private static RegistryKey? OpenKey(string path, bool writable)
    {
        var slash = path.IndexOf('\\');
        if (slash < 0) return null;
        var hive = path[..slash].ToUpperInvariant() switch
        {
            "HKLM" => RegistryHive.LocalMachine,
            "HKU" => RegistryHive.Users,
            "HKCU" => RegistryHive.CurrentUser,
            _ => (RegistryHive?)null,
        };
        if (hive is null) return null;
        using var root = RegistryKey.OpenBaseKey(hive.Value, RegistryView.Registry64);
        return root.OpenSubKey(path[(slash + 1)..], writable);
    }

    // ---------------------------------------------------------------------
    // Undo
    // ---------------------------------------------------------------------

    public async Task<ExecutionResult> UndoAsync(ModuleContext context, UndoToken token, CancellationToken cancellationToken)
    {
        List<RestoreItem>? items;
        try
        {
            items = token.PayloadJson is null ? null : JsonSerializer.Deserialize<List<RestoreItem>>(token.PayloadJson);
        }
        catch (JsonException ex)
        {
            context.Logger.Error("Could not read the undo record", Id, ex);
            return ExecutionResult.Blocked(Id, "This undo record could not be read.");
        }
        if (items is null || items.Count == 0)
            return ExecutionResult.Blocked(Id, "This undo record does not say what to put back.");

        var errors = new List<string>();
        var restored = 0;
        var reg = Path.Combine(Environment.SystemDirectory, "reg.exe");
        for (var i = 0; i < items.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var item = items[i];
            context.Report(Id, "Putting your browser settings back", (i + 1) * 100.0 / items.Count, item.Original ?? item.Backup);
            if (!File.Exists(item.Backup))
            {
                errors.Add($"The backup {item.Backup} is missing, so that change could not be put back.");
                continue;
            }
            if (item.Registry)
            {
                var result = await ProcessRunner.RunAsync(reg, $"import \"{item.Backup}\"", context.Logger, Id,
                    TimeSpan.FromMinutes(2), cancellationToken).ConfigureAwait(false);
                if (result.Succeeded) restored++;
                else errors.Add($"Could not put back the settings saved in {Path.GetFileName(item.Backup)}.");
                continue;
            }
            try
            {
                var attributes = File.Exists(item.Original) ? File.GetAttributes(item.Original!) : (FileAttributes?)null;
                if (attributes is { } a && (a & FileAttributes.ReadOnly) != 0) File.SetAttributes(item.Original!, a & ~FileAttributes.ReadOnly);
                File.Copy(item.Backup, item.Original!, overwrite: true);
                if (attributes is { } b) File.SetAttributes(item.Original!, b);
                restored++;
                context.Logger.Action("Put a file back from its backup", Id, $"copy {item.Backup} to {item.Original}", "done");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                errors.Add($"Could not put back {item.Original}: {ex.Message}");
            }
        }

        return new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = errors.Count == 0,
            Summary = restored > 0 ? $"Put back {Words.Count(restored, "change", "changes")}. Restart your browsers to see them." : "Nothing was put back.",
            ChangesApplied = restored,
            ChangesSkipped = items.Count - restored,
            Errors = errors,
        };
    }

    // ---------------------------------------------------------------------
    // The hosts file's bytes
    // ---------------------------------------------------------------------

    /// <summary>
    /// A fingerprint of the raw bytes, so a change of encoding alone still counts as a change. The
    /// empty file has one too, which is how a missing file compares.
    /// </summary>
    public static string HashOf(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>
    /// The hosts file as text, with the encoding it was written in, so lines can be taken out and the
    /// file written back otherwise as it was. Text that is not UTF-8 is read byte for byte as Latin-1,
    /// which gives every byte back unchanged. The error says why the file should not be edited.
    /// </summary>
    public static (string Text, Encoding Encoding, string? Error) DecodeHosts(byte[] bytes)
    {
        Encoding encoding;
        int skip;
        if (bytes.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xEF, 0xBB, 0xBF])) { encoding = new UTF8Encoding(true, true); skip = 3; }
        else if (bytes.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xFF, 0xFE])) { encoding = new UnicodeEncoding(false, true, true); skip = 2; }
        else if (bytes.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xFE, 0xFF])) { encoding = new UnicodeEncoding(true, true, true); skip = 2; }
        else { encoding = new UTF8Encoding(false, true); skip = 0; }

        string text;
        try
        {
            text = encoding.GetString(bytes, skip, bytes.Length - skip);
        }
        catch (DecoderFallbackException)
        {
            // Without a byte order mark, text that is not UTF-8 was written in a legacy code page.
            if (skip == 0)
            {
                encoding = Encoding.Latin1;
                text = encoding.GetString(bytes);
            }
            else
            {
                return (string.Empty, encoding, "The hosts file is not readable text, so it is left as it is.");
            }
        }

        return text.Contains('\0')
            ? (text, encoding, "The hosts file holds something other than text, so it is left as it is.")
            : (text, encoding, null);
    }

    // ---------------------------------------------------------------------
    // Shortcuts
    // ---------------------------------------------------------------------

    /// <summary>Changes a shortcut's arguments through the Windows shell's own ShellLink object.</summary>
    private static class ShellLink
    {
        private const int ReadWrite = 2; // STGM_READWRITE

        public static void SetArguments(string path, string arguments)
        {
            var link = (IShellLinkW)new CShellLink();
            try
            {
                var file = (IPersistFile)link;
                file.Load(path, ReadWrite);
                link.SetArguments(arguments);
                file.Save(null, true);
            }
            finally
            {
                Marshal.ReleaseComObject(link);
            }
        }

        [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
        private class CShellLink
        {
        }

        /// <summary>IShellLinkW up to SetArguments, in vtable order; the later methods are not used.</summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
        private interface IShellLinkW
        {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int size, IntPtr findData, uint flags);
            void GetIDList(out IntPtr idList);
            void SetIDList(IntPtr idList);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int size);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int size);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int size);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        }

        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("0000010B-0000-0000-C000-000000000046")]
        private interface IPersistFile
        {
            void GetClassID(out Guid classId);
            [PreserveSig] int IsDirty();
            void Load([MarshalAs(UnmanagedType.LPWStr)] string fileName, int mode);
            void Save([MarshalAs(UnmanagedType.LPWStr)] string? fileName, [MarshalAs(UnmanagedType.Bool)] bool remember);
        }
    }
}
