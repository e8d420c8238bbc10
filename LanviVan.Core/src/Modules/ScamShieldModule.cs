/*
 * Reads one Windows user's remote access programs, Chromium and Firefox extensions, and the sites
 * each Chromium profile lets send alerts, and turns them into report findings without changing
 * anything. AnalyzeAsync picks whose settings to read, then finds installed remote tools on a
 * worker thread. It then walks the browser profiles on a second worker thread, counting profiles
 * per browser so that later rows name a profile only when that browser has more than one. Remote
 * products seen only as extensions are merged in by product name, and the Add helpers append their
 * groups in a fixed order, ending with advice. ExecuteAsync and UndoAsync change nothing.
 */
using System.Runtime.Versioning;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Platform;
using LanviVan.Core.Safety;

namespace LanviVan.Core.Modules;

/// <summary>
/// Looks for what tech support scams leave behind: remote access programs,
/// risky browser extensions, and sites given permission to show alerts.
///
/// This module is deliberately passive. It lists things and explains them.
/// Nothing here can be turned off or removed. Telling someone what was found,
/// calmly, is the whole point.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ScamShieldModule : IToolModule, IReadOnlyTool
{
    /// <summary>
    /// Group names shared by the findings. RemoteGroup and ExtensionGroup also serve as the label
    /// of their single "none found" row.
    /// </summary>
    private const string RemoteGroup = "Remote access programs";
    private const string ExtensionGroup = "Browser extensions";
    private const string NotifyGroup = "Sites allowed to send alerts";
    private const string AdviceGroup = "If you think you were scammed";

    /// <summary>
    /// Shown as the link on the closing advice finding.
    /// </summary>
    internal const string MicrosoftScamPage =
        "https://support.microsoft.com/windows/protect-yourself-from-tech-support-scams-2ebf91bd-f94c-2a8a-e541-f5c800d18435";

    public string Id => "scam-shield";
    public string Name => "Scam Shield";
    public ToolCategory Category => ToolCategory.Security;

    public string Description =>
        "Looks for what tech support scams leave behind: remote access programs, "
        + "risky browser extensions, and websites allowed to pop up alerts. "
        + "It only looks and explains. You decide what to remove.";

    public RiskLevel RiskLevel => RiskLevel.Low;
    /// <summary>
    /// Kept out of the tune-up and reports no undo, matching ExecuteAsync and UndoAsync, which do
    /// no work.
    /// </summary>
    public bool IncludeInTuneUp => false;
    public bool SupportsUndo => false;

    /// <summary>
    /// Reports itself as always available. Beyond the class-level Windows attribute, nothing is
    /// checked here.
    /// </summary>
    public bool IsAvailable(out string? unavailableReason)
    {
        unavailableReason = null;
        return true;
    }

    public async Task<AnalysisResult> AnalyzeAsync(ModuleContext context, CancellationToken cancellationToken)
    {
        var findings = new List<Finding>();
        var warnings = new List<string>();
        // Captured once, so every remote tool is judged by IsWarning against the same moment.
        var now = DateTime.Now;

        var user = UserContext.Resolve(context.Logger);
        // When the resolved user is not the account running the process, a finding says whose
        // settings were read. Otherwise no such row is added.
        if (!user.IsProcessUser)
        {
            findings.Add(new Finding
            {
                Group = "Whose settings",
                Label = "Checked for",
                Value = user.AccountName,
                Note = "The person signed in to Windows, not the administrator account Brightfix runs as."
            });
        }

        // Remote access programs.
        context.Report(Id, "Looking for remote access programs", 10);
        var tools = await Task.Run(
            () => RemoteAccessTools.Find(user, context.Logger, Id), cancellationToken).ConfigureAwait(false);

        context.Report(Id, "Reading browser extensions", 50);
        // Either folder can be null when it cannot be reached. Each is skipped on its own, and
        // only when both are missing does a warning follow after the scan.
        var local = UserContext.GetLocalAppData(user);
        var roaming = UserContext.GetRoamingAppData(user);

        var extensions = new List<BrowserExtension>();
        var notifying = new List<(string Browser, string Profile, List<string> Sites)>();
        // Profile counts keyed case-insensitively by browser name. The nameProfile lambdas passed
        // to the Add helpers use it, so a profile name appears only when that browser has two or
        // more profiles.
        var profilesPerBrowser = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // profilesRead decides whether AddExtensions reports that no profiles were found. The
        // Chromium and Firefox counts decide which alert rows appear.
        var profilesRead = 0;
        var chromiumProfiles = 0;
        var firefoxProfiles = 0;

        // Runs one read and turns any failure into a log line plus a warning, so one broken
        // profile does not stop the others. Cancellation is let through by the filter, so it still
        // ends the scan.
        void ReadFailed(string what, Action read)
        {
            try { read(); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                context.Logger.Debug($"Could not read {what}: {ex.Message}", Id);
                warnings.Add($"Could not read {what}.");
            }
        }

        // All lists and counters are changed inside this one delegate, one profile after another,
        // so no locking is needed. AnalyzeAsync reads them only after the await.
        await Task.Run(() =>
        {
            if (local is not null)
            {
                foreach (var (browser, folder) in BrowserExtensions.ChromiumBrowsers)
                {
                    foreach (var (folderPath, profile) in BrowserExtensions.ChromiumProfiles(Path.Combine(local, folder)))
                    {
                        // Checked once per profile, before it is counted, so a cancelled scan
                        // stops between profiles.
                        cancellationToken.ThrowIfCancellationRequested();
                        // Counted before the read, so a profile whose read fails still counts. For
                        // example, two Chrome profiles with one failing still give a count of 2,
                        // and profile names are still shown.
                        profilesRead++;
                        chromiumProfiles++;
                        profilesPerBrowser[browser] = profilesPerBrowser.GetValueOrDefault(browser) + 1;

                        ReadFailed($"{browser} ({profile})", () =>
                        {
                            extensions.AddRange(BrowserExtensions.ReadChromium(browser, folderPath, profile));

                            // Only profiles with at least one alert site are kept. An empty
                            // notifying list therefore means "None" later.
                            var sites = BrowserExtensions.ChromiumNotificationSites(folderPath);
                            if (sites.Count > 0)
                            {
                                notifying.Add((browser, profile, sites));
                            }
                        });
                    }
                }
            }

            if (roaming is not null)
            {
                // For Firefox, only extensions are read. Alert permissions are not, and
                // AddNotifications explains where to find them instead.
                foreach (var (folderPath, profile) in BrowserExtensions.FirefoxProfiles(roaming))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    profilesRead++;
                    firefoxProfiles++;
                    profilesPerBrowser["Firefox"] = profilesPerBrowser.GetValueOrDefault("Firefox") + 1;

                    ReadFailed($"Firefox ({profile})", () =>
                        extensions.AddRange(BrowserExtensions.ReadFirefox(folderPath, profile)));
                }
            }
        }, cancellationToken).ConfigureAwait(false);

        // With only one of the two folders missing, no warning is added. When both are missing,
        // profilesRead stays 0, and the extensions group also reports that no profiles were found.
        if (local is null && roaming is null)
        {
            warnings.Add($"Could not reach {user.AccountName}'s browser settings, so extensions and alerts were not checked.");
        }

        // Remote access products found only as browser extensions, unless the
        // same product was already found installed.
        var remoteInExtensions = RemoteExtensionTools(extensions)
            .Where(e => !tools.Any(t => t.Product.Equals(e.Product, StringComparison.OrdinalIgnoreCase)));

        // Installed tools come first, then products seen only as extensions. For example,
        // installed "X" plus extensions mapping to "X" and "Y" adds just "Y".
        AddRemoteTools(findings, [.. tools, .. remoteInExtensions], now);
        AddExtensions(findings, extensions, profilesRead,
            browser => profilesPerBrowser.GetValueOrDefault(browser) > 1);
        AddNotifications(findings, notifying, chromiumProfiles, firefoxProfiles,
            browser => profilesPerBrowser.GetValueOrDefault(browser) > 1);

        findings.Add(new Finding
        {
            Group = AdviceGroup,
            Label = "Warning signs",
            Value = "Worth knowing",
            Severity = FindingSeverity.Info,
            Note = "Microsoft and your bank never show a phone number in a pop-up or call you out of the blue. "
                 + "If someone was given access to this computer: uninstall the program they used, change your "
                 + "passwords from another device, and call your bank if you paid them.",
            Link = MicrosoftScamPage,
            LinkText = "Read Microsoft's advice"
        });

        context.Report(Id, "Done", 100);

        // Counts Warning-or-higher rows across every group. The advice row and Good or Info rows
        // do not count. For example, one recent remote tool and two unusual extensions give "3
        // things here are worth a look."
        var concerns = findings.Count(f => f.Severity >= FindingSeverity.Warning);
        return new AnalysisResult
        {
            ModuleId = Id,
            Summary = concerns switch
            {
                0 => "Nothing here looks like a scam's foothold.",
                1 => "One thing here is worth a look.",
                _ => $"{concerns} things here are worth a look."
            },
            Findings = findings,
            Warnings = warnings
        };
    }

    /// <summary>
    /// An empty list gives one Good row and stops. Otherwise each tool gets its own row, with a
    /// link to the installed-apps settings page.
    /// </summary>
    private static void AddRemoteTools(List<Finding> findings, List<RemoteAccessTool> tools, DateTime now)
    {
        if (tools.Count == 0)
        {
            findings.Add(new Finding
            {
                Group = RemoteGroup,
                Label = RemoteGroup,
                Value = "None found",
                Severity = FindingSeverity.Good,
                Detail = "Uninstall list (HKLM both views, the signed-in person's HKCU), running processes, Win32_Service."
            });
            return;
        }

        foreach (var tool in tools)
        {
            // Decides Warning or Info. The same flag also adds the "last month" sentence, but only
            // in RemoteNote's fallback branch.
            var risky = RemoteAccessTools.IsWarning(tool, now);

            var traits = new List<string>();
            if (tool.Running) traits.Add("running now");
            if (tool.StartsWithWindows) traits.Add("starts with Windows");
            // Formatted with the short date pattern of the current culture.
            if (tool.InstalledOn is { } when) traits.Add($"installed or updated {when:d}");

            findings.Add(new Finding
            {
                Group = RemoteGroup,
                Label = tool.Product,
                Value = traits.Count == 0 ? "Installed" : Capitalise(string.Join(", ", traits)),
                Severity = risky ? FindingSeverity.Warning : FindingSeverity.Info,
                Note = RemoteNote(tool, risky),
                Detail = tool.DisplayName,
                // Never run the product's own Setup.exe from a tool that
                // claims to be here to help.
                Link = "ms-settings:appsfeatures",
                LinkText = "Open installed apps"
            });
        }
    }

    /// <summary>
    /// Checks OnlyPart, then UsuallySelfSetUp, then UsuallyManagedIt, then falls back, and the
    /// first match wins. So risky changes the text only in the fallback, even though the row's
    /// severity still follows it.
    /// </summary>
    internal static string RemoteNote(RemoteAccessTool tool, bool risky)
    {
        if (tool.OnlyPart)
        {
            return $"Only a part of {tool.Product} was found ({tool.DisplayName}). On its own it does not let anyone "
                 + $"connect. If you do not use {tool.Product}, you can uninstall it.";
        }

        // Products that people really do choose to have. Worded so that doing
        // what Brightfix recommends never means breaking something they use.
        if (tool.UsuallySelfSetUp)
        {
            return "Remote access you may have set up yourself, for example to reach this computer from another "
                 + "device or to stream games. Fine if you did. If a stranger asked you to install it, uninstall it."
                 + (tool.StartsWithWindows ? " It is always on, so it can be reached whenever the computer is." : "");
        }

        if (tool.UsuallyManagedIt)
        {
            return "Usually put there by an IT company that looks after this computer. If you do not have one, "
                 + "uninstall it.";
        }

        // Anything this list does not know about gets the plainest possible
        // account of the risk, and no false reassurance.
        return (risky ? "Installed or updated in the last month. " : "")
             + "Lets someone see and control this computer over the internet. Fine if you or someone you trust set it "
             + "up. If a stranger asked you to install it, for example after a phone call or a pop-up, uninstall it."
             + (tool.StartsWithWindows ? " It is always on, so it can be reached whenever the computer is." : "");
    }

    /// <summary>
    /// Remote-access software delivered as a browser extension. These leave no
    /// uninstall entry and no process either, so the extension list is the only
    /// place they show up. Reported as remote access, not as an extension,
    /// because that is what a person needs to hear.
    /// </summary>
    internal static IEnumerable<RemoteAccessTool> RemoteExtensionTools(IEnumerable<BrowserExtension> extensions) =>
        extensions
            .Where(e => RemoteAccessTools.RemoteExtensions.ContainsKey(e.Id))
            .GroupBy(e => RemoteAccessTools.RemoteExtensions[e.Id], StringComparer.OrdinalIgnoreCase)
            .Select(g => new RemoteAccessTool(
                g.Key,
                $"{g.Key} browser extension in {Words.List(g.Select(e => e.Browser).Distinct(StringComparer.OrdinalIgnoreCase).ToList(), 3)}",
                InstalledOn: null, Running: false, StartsWithWindows: false, UsuallyManagedIt: false));

    /// <summary>
    /// Three outcomes: no profiles read gives an Info row, profiles read but no extensions gives a
    /// Good row, and otherwise each extension gets its own row.
    /// </summary>
    private static void AddExtensions(List<Finding> findings, List<BrowserExtension> extensions, int profilesRead,
        Func<string, bool> nameProfile)
    {
        if (profilesRead == 0)
        {
            findings.Add(new Finding
            {
                Group = ExtensionGroup,
                Label = ExtensionGroup,
                Value = "No browser profiles found",
                Severity = FindingSeverity.Info
            });
            return;
        }

        if (extensions.Count == 0)
        {
            findings.Add(new Finding
            {
                Group = ExtensionGroup,
                Label = ExtensionGroup,
                Value = "None installed",
                Severity = FindingSeverity.Good
            });
            return;
        }

        // Worst first, then alphabetically, so nothing pushes them down the list.
        foreach (var ext in extensions
            .OrderByDescending(Concern)
            .ThenBy(e => e.Browser, StringComparer.OrdinalIgnoreCase)
            .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Level 2 becomes Warning, while levels 0 and 1 stay Info. The Value reads, for
            // example, "Chrome, Profile 1, turned off".
            var concern = Concern(ext);

            findings.Add(new Finding
            {
                Group = ExtensionGroup,
                Label = ext.Name,
                Value = ext.Browser + (nameProfile(ext.Browser) ? ", " + ext.Profile : "")
                    + (ext.Enabled ? "" : ", turned off"),
                Severity = concern >= 2 ? FindingSeverity.Warning : FindingSeverity.Info,
                Note = Describe(ext),
                Detail = $"Id {ext.Id}. Source {ext.Source}. Profile {ext.Profile}."
            });
        }
    }

    /// <summary>0 ordinary, 1 could read pages, 2 unusual.</summary>
    internal static int Concern(BrowserExtension ext)
    {
        int level;

        // Any of these three conditions makes level 2. Reading all sites alone makes level 1. For
        // example, an enabled store extension with all-site access scores 1, drops to 0 when
        // turned off, and a turned-off extension loaded by hand scores 1.
        if (ext.Source is ExtensionSource.LoadedByHand
            || ext.Abilities.Any(a => BrowserExtensions.HighRiskAbilities.Contains(a))
            || (ext.Source is ExtensionSource.OtherProgram && ext.AllSites))
        {
            level = 2;
        }
        else if (ext.AllSites)
        {
            level = 1;
        }
        else
        {
            level = 0;
        }

        // Something switched off was chosen by somebody, often the person
        // it belongs to. It still deserves a look, but it is not active.
        return ext.Enabled ? level : Math.Max(0, level - 1);
    }

    /// <summary>Why it was flagged, in words a person can act on. Null for an ordinary extension.</summary>
    internal static string? WarningReason(BrowserExtension ext)
    {
        // Relies on Concern, including its drop for turned-off extensions. So a turned-off
        // extension loaded by hand scores 1 and gets no reason.
        if (Concern(ext) < 2) return null;

        var reasons = new List<string>();
        if (ext.Source == ExtensionSource.LoadedByHand)
        {
            reasons.Add("added by hand, not from " + BrowserExtensions.StoreName(ext.Browser));
        }

        if (ext.Source == ExtensionSource.OtherProgram && ext.AllSites)
        {
            reasons.Add("added by another program and able to read every site you visit");
        }

        var unusual = ext.Abilities.Where(a => BrowserExtensions.HighRiskAbilities.Contains(a)).ToList();
        if (unusual.Count > 0) reasons.Add("able to " + Words.List(unusual, 3));

        if (reasons.Count == 0) return null;

        // Reasons are joined with ", and " and the first letter is raised. For example, two
        // reasons give "Added by hand, not from …, and able to …."
        return Capitalise(string.Join(", and ", reasons)) + ".";
    }

    internal static string Describe(BrowserExtension ext)
    {
        var parts = new List<string>();

        // The parts run in a fixed order: reason, source, all-sites sentence, abilities, then
        // advice.
        var reason = WarningReason(ext);
        if (reason is not null) parts.Add(reason);

        // When a reason already says the extension was added by hand, the shorter LoadedByHand
        // sentence avoids saying it twice.
        string source = ext.Source switch
        {
            ExtensionSource.LoadedByHand when reason is not null =>
                "Ordinary extensions never need to be added that way.",
            ExtensionSource.LoadedByHand => "Not from a store: it was loaded by hand, which ordinary extensions never need.",
            ExtensionSource.OtherProgram => "Added by another program or by the browser's maker, not from the store.",
            ExtensionSource.Organization => "Put there by your organisation's IT.",
            ExtensionSource.Store => "From the browser's store.",
            _ => "Where it came from could not be told."
        };
        parts.Add(source);

        if (ext.AllSites)
        {
            parts.Add("It can read and change everything on every website you visit.");
        }

        // What it can do, in everyday words. Capped, so a page can never be
        // turned into a wall of text that nobody reads at all.
        var abilities = ext.Abilities.Where(a => !ext.AllSites || a != "watch every page you load").ToList();
        // The page-watching ability is dropped when the all-sites sentence already covers it.
        // Words.List is given a cap of 4.
        if (abilities.Count > 0)
        {
            parts.Add("It can also " + Words.List(abilities, 4) + ".");
        }

        // Advice follows the same Concern level, so a turned-off extension that falls to 0 gets
        // none. Extensions from an organisation point the person to that organisation instead.
        if (Concern(ext) >= 1)
        {
            parts.Add(ext.Source == ExtensionSource.Organization
                ? "Your organisation manages it. Ask them if you are unsure about it."
                : "If you do not recognise it, remove it from the browser's Extensions page.");
        }

        return string.Join(" ", parts);
    }

    private static void AddNotifications(List<Finding> findings,
        List<(string Browser, string Profile, List<string> Sites)> notifying, int chromiumProfiles, int firefoxProfiles,
        Func<string, bool> nameProfile)
    {
        // Any Firefox profile adds one "Not checked" row, whether or not Chromium profiles exist.
        if (firefoxProfiles > 0)
        {
            // Firefox alert permissions are not read here; the person is told
            // where the setting lives instead.
            findings.Add(new Finding
            {
                Group = NotifyGroup,
                Label = "Firefox",
                Value = "Not checked",
                Severity = FindingSeverity.Info,
                Note = "To see which sites can send alerts in Firefox, open Settings, Privacy and Security, "
                     + "Permissions, Notifications."
            });
        }

        // Without a Chromium profile, no alert rows are added beyond the Firefox row.
        if (chromiumProfiles == 0) return;

        if (notifying.Count == 0)
        {
            findings.Add(new Finding
            {
                Group = NotifyGroup,
                Label = "Websites that can send alerts",
                Value = "None",
                Severity = FindingSeverity.Good
            });
            return;
        }

        foreach (var (browser, profile, sites) in notifying)
        {
            findings.Add(new Finding
            {
                Group = NotifyGroup,
                Label = nameProfile(browser) ? browser + ", " + profile : browser,
                Value = Words.Count(sites.Count, "site", "sites"),
                Severity = sites.Count >= 5 ? FindingSeverity.Warning : FindingSeverity.Info,
                Note = Words.List(sites, 5) + " can pop up alerts even when the site is closed. Fake virus warnings come "
                     + "this way. To stop one, open the browser's Settings, then Site permissions (or Privacy and "
                     + "security), then Notifications.",
                Detail = string.Join(", ", sites)
            });
        }
    }

    /// <summary>
    /// An empty string is returned as it is. Only the first character is upper-cased, using the
    /// invariant culture.
    /// </summary>
    private static string Capitalise(string text) =>
        text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>
    /// Reports success without doing anything, since analysis is the whole job.
    /// </summary>
    public Task<ExecutionResult> ExecuteAsync(ModuleContext context, AnalysisResult analysis, CancellationToken cancellationToken) =>
        Task.FromResult(new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = true,
            Summary = "Scam Shield only looks, so there was nothing to run."
        });

    /// <summary>
    /// Returns a blocked result, because nothing was ever changed.
    /// </summary>
    public Task<ExecutionResult> UndoAsync(ModuleContext context, UndoToken token, CancellationToken cancellationToken) =>
        Task.FromResult(ExecutionResult.Blocked(Id, "Scam Shield only looks, so there is nothing to undo."));
}
