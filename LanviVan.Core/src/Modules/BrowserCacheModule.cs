using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Platform;

namespace LanviVan.Core.Modules;

/// <summary>
/// Clears what web browsers have saved to make pages load faster again: pictures, scripts and
/// downloaded pages, nothing that is about you.
///
/// A cache is a copy of something that can be fetched again. Clearing it cannot lose a password,
/// a bookmark or a sign-in, and the worst outcome is that the next few pages load a little more
/// slowly while the cache refills.
///
/// What it must never do is touch the profile itself. A Chromium browser keeps your logins,
/// bookmarks, history, extensions, preferences and saved form data inside its profile folder;
/// Firefox keeps cookies and saved logins inside its profile too. All of that sits a level up
/// from the cache folders this clears, and <see cref="IsAllowedCacheTarget"/> refuses any target
/// that is not one of the named cache folders, no matter how a plan was built.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class BrowserCacheModule : IToolModule
{
    /// <summary>
    /// The cache folders a Chromium browser keeps inside each profile. Chrome, Edge and Brave all
    /// use this same layout, so one list serves all of them.
    /// </summary>
    internal static readonly string[] ChromiumCacheFolders =
    {
        "Cache",
        "Code Cache",
        "GPUCache",
        Path.Combine("Service Worker", "CacheStorage"),
        Path.Combine("Service Worker", "ScriptCache")
    };

    /// <summary>
    /// The process name of each browser is only used to warn that it is open; the folder under
    /// local app data is the part that decides what can be cleared.
    /// </summary>
    internal static readonly (string Name, string UserDataRelative, string ProcessName)[] ChromiumBrowsers =
    {
        ("Google Chrome", @"Google\Chrome\User Data", "chrome"),
        ("Microsoft Edge", @"Microsoft\Edge\User Data", "msedge"),
        ("Brave", @"BraveSoftware\Brave-Browser\User Data", "brave")
    };

    internal const string FirefoxProfilesRelative = @"Mozilla\Firefox\Profiles";
    /// <summary>
    /// The one Firefox folder that may be cleared, directly inside each profile folder.
    /// </summary>
    internal const string FirefoxCacheFolder = "cache2";

    private readonly Func<string> _localAppData;
    private readonly Func<IReadOnlyList<string>> _runningBrowsers;
    private readonly Func<string, DriveSpace> _driveOf;
    /// <summary>
    /// Bytes per profile, with a default of 2 GiB (2 × 1024³ = 2,147,483,648); the cache policy
    /// gets it along with the drive's space.
    /// </summary>
    private readonly long _profileCacheCap;

    public string Id => "browser-cache";
    public string Name => "Browser Caches";
    public ToolCategory Category => ToolCategory.Cleanup;

    public string Description =>
        "Clears cached web pages and images. Your passwords, bookmarks, history and sign ins are not touched.";

    public RiskLevel RiskLevel => RiskLevel.Low;

    public bool IncludeInTuneUp => true;

    /// <summary>
    /// Cleared cache is not kept anywhere, and it cannot be put back.
    /// </summary>
    public bool SupportsUndo => false;

    public BrowserCacheModule()
        : this(localAppData: null, runningBrowsers: null, driveOf: null, profileCacheCap: 2 * DiskSpace.GiB)
    {
    }

    internal BrowserCacheModule(
        string? localAppData,
        Func<IReadOnlyList<string>>? runningBrowsers,
        Func<string, DriveSpace>? driveOf,
        long profileCacheCap)
    {
        // Read again on every call, so the scan and the guard look under the same folder at the
        // moment each one runs.
        _localAppData = localAppData is null
            ? () => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
            : () => localAppData;
        _runningBrowsers = runningBrowsers ?? GetRunningBrowsers;
        _driveOf = driveOf ?? CachePolicy.Measure;
        _profileCacheCap = profileCacheCap;
    }

    public bool IsAvailable(out string? unavailableReason)
    {
        // The check is done fresh on every call, so a browser installed after start-up is picked
        // up.
        if (GetChromiumBrowsers().Count == 0 && GetFirefoxProfiles().Count == 0)
        {
            unavailableReason = "No supported browsers were found on this computer.";
            return false;
        }

        unavailableReason = null;
        return true;
    }

    /// <summary>
    /// One per Chromium install that exists, not per profile. The scan then lists each profile's
    /// own cache folders as separate locations.
    /// </summary>
    private List<BrowserFamily> GetChromiumBrowsers()
    {
        var root = _localAppData();
        var found = new List<BrowserFamily>();
        // An empty root would make every combined path relative to the working directory, so no
        // browser is listed at all.
        if (string.IsNullOrWhiteSpace(root))
        {
            return found;
        }

        foreach (var (name, relative, process) in ChromiumBrowsers)
        {
            var userData = Path.Combine(root, relative);
            if (Directory.Exists(userData))
            {
                found.Add(new BrowserFamily(name, userData, process));
            }
        }

        return found;
    }

    /// <summary>
    /// Firefox puts each profile in its own folder with a random name; this lists those that have
    /// a cache folder.
    /// </summary>
    private List<(string Profile, string Path, string Cache)> GetFirefoxProfiles()
    {
        var root = _localAppData();
        var found = new List<(string Profile, string Path, string Cache)>();
        if (string.IsNullOrWhiteSpace(root))
        {
            return found;
        }

        var profilesRoot = Path.Combine(root, FirefoxProfilesRelative);
        if (!Directory.Exists(profilesRoot))
        {
            return found;
        }

        try
        {
            // One folder that cannot be read ends the whole listing, and the profiles found before
            // it are kept.
            foreach (var profileDir in Directory.EnumerateDirectories(profilesRoot))
            {
                var cache = Path.Combine(profileDir, FirefoxCacheFolder);
                if (Directory.Exists(cache))
                {
                    found.Add((Path.GetFileName(profileDir), profileDir, cache));
                }
            }
        }
        catch
        {
            // A profile folder that cannot be read is left out.
        }

        return found;
    }

    /// <summary>
    /// Only "Default" and folders named "Profile " followed by something count; other folders in
    /// user data, such as system or guest folders, are never cleaned.
    /// </summary>
    private static bool IsChromiumProfileName(string name) =>
        name.Equals("Default", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("Profile ", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The execution-side guard. A target qualifies only if it is exactly one of the known cache
    /// folders, directly inside a Chromium browser's profile, or directly inside a Firefox
    /// profile. Anything else, including a browser's profile root, a whole user data folder, or
    /// any other program's folders, is refused, and the refusal is reported per change rather
    /// than taking the rest down with it.
    /// </summary>
    internal static bool IsAllowedCacheTarget(string localAppData, string target, out string reason)
    {
        reason = "";
        // An empty root or target is refused before any path is resolved, so nothing is matched
        // against the working directory.
        if (string.IsNullOrWhiteSpace(localAppData) || string.IsNullOrWhiteSpace(target))
        {
            reason = "no target";
            return false;
        }

        string fullTarget;
        string fullRoot;
        try
        {
            // Resolving the path first removes ".." parts, so a target cannot climb out of a cache
            // folder and still pass the prefix tests below; the trailing backslash is trimmed so a
            // folder and the same folder with a slash compare equal.
            fullTarget = Path.GetFullPath(target).TrimEnd('\\');
            fullRoot = Path.GetFullPath(localAppData).TrimEnd('\\');
        }
        catch (Exception ex)
        {
            reason = "not a usable path (" + ex.Message + ")";
            return false;
        }

        foreach (var (_, relative, _) in ChromiumBrowsers)
        {
            var userData = Path.Combine(fullRoot, relative);
            // The added separator stops a sibling such as "User Data2" from matching this
            // browser's prefix.
            var prefix = userData + "\\";
            if (!fullTarget.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var rest = fullTarget.Substring(prefix.Length);
            var slash = rest.IndexOf('\\');
            // With no separator left, the target is the profile folder itself or lies directly in
            // user data.
            if (slash <= 0)
            {
                reason = "a browser profile itself, not one of its cache folders";
                return false;
            }

            var profileName = rest.Substring(0, slash);
            var inside = rest.Substring(slash + 1);
            if (!IsChromiumProfileName(profileName))
            {
                reason = "\"" + profileName + "\" is not a browser profile this tool cleans";
                return false;
            }

            // The rest must equal a whole cache entry, so "Cache\\x" or a folder nested deeper is
            // refused; "Service Worker\\CacheStorage" is compared with its inner separator intact.
            if (ChromiumCacheFolders.Any(c => string.Equals(c, inside, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            reason = "\"" + inside + "\" is not one of the browser cache folders";
            // The first browser whose prefix matches decides the result, and the Firefox test is
            // never reached.
            return false;
        }

        var firefoxRoot = Path.Combine(fullRoot, FirefoxProfilesRelative) + "\\";
        if (fullTarget.StartsWith(firefoxRoot, StringComparison.OrdinalIgnoreCase))
        {
            // Exactly two parts, profile then cache2, so "Profiles\\abc.default\\cache2" passes
            // but "Profiles\\abc.default" or anything deeper inside cache2 does not.
            var parts = fullTarget.Substring(firefoxRoot.Length).Split('\\');
            if (parts.Length == 2 && string.Equals(parts[1], FirefoxCacheFolder, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            reason = "not a Firefox profile's cache2 folder";
            return false;
        }

        reason = "outside every browser this tool cleans";
        return false;
    }

    /// <summary>
    /// Display names of the supported browsers that are open right now, so the user can be told
    /// that their cache is likely in use.
    /// </summary>
    private static IReadOnlyList<string> GetRunningBrowsers()
    {
        var names = new List<string>();
        HashSet<string> processes;
        try
        {
            var all = Process.GetProcesses();
            processes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var process in all)
            {
                // A process that exits during the listing can throw on its name, so it is skipped;
                // each one is disposed either way.
                try { processes.Add(process.ProcessName); }
                catch { }
                finally { process.Dispose(); }
            }
        }
        catch
        {
            // If processes cannot be listed, no browser is reported as open, and clearing goes
            // ahead without the warning.
            return names;
        }

        (string Display, string Process)[] supported =
        {
            ("Google Chrome", "chrome"),
            ("Microsoft Edge", "msedge"),
            ("Brave", "brave"),
            ("Firefox", "firefox")
        };

        foreach (var (display, process) in supported)
        {
            if (processes.Contains(process))
            {
                names.Add(display);
            }
        }

        return names;
    }

    public async Task<AnalysisResult> AnalyzeAsync(ModuleContext context, CancellationToken cancellationToken)
    {
        var locations = new List<CleanupLocation>();
        // Which profile each location belongs to, keyed by the full path, so the cache policy can
        // decide once per profile whether its caches are worth clearing.
        var profileOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var warnings = new List<string>();

        context.Report(Id, "Looking for browsers", 10);
        void Include(string label, string path, string profileKey)
        {
            locations.Add(new CleanupLocation(label, path));
            // Keyed by the full path so the lookup after the scan can match a change's target; a
            // path that cannot be resolved stays a location but has no profile.
            try { profileOf[Path.GetFullPath(path)] = profileKey; }
            catch { }
        }

        foreach (var browser in GetChromiumBrowsers())
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Each profile is its own location.
            List<string> profiles;
            try
            {
                profiles = Directory.EnumerateDirectories(browser.UserDataPath)
                    .Where(d => IsChromiumProfileName(Path.GetFileName(d)))
                    .ToList();
            }
            catch
            {
                warnings.Add("Could not read the " + browser.Name + " profile list.");
                continue;
            }

            foreach (var profile in profiles)
            {
                var profileName = Path.GetFileName(profile);
                foreach (var folder in ChromiumCacheFolders)
                {
                    var path = Path.Combine(profile, folder);
                    if (Directory.Exists(path))
                    {
                        // The Chromium key is the profile's full folder, so all five cache folders
                        // of one profile are weighed together.
                        Include(browser.Name + " " + profileName + ": " + folder, path, profile);
                    }
                }
            }
        }

        context.Report(Id, "Looking at Firefox", 50);

        foreach (var (profile, profilePath, cache) in GetFirefoxProfiles())
        {
            Include("Firefox " + profile + ": cache", cache, profilePath);
        }

        context.Report(Id, "Measuring", 70);
        var changes = CleanupScanner.Scan(locations, context, Id, warnings, cancellationToken);

        // Changes with no known profile get null; the return value is how many were left
        // unselected, so the summary can tell when none are ticked.
        int dropped = CachePolicy.Apply(changes, c =>
        {
            if (c.Target is not null && profileOf.TryGetValue(c.Target, out var p))
            {
                return p;
            }

            return null;
        }, _profileCacheCap, _driveOf,
            "Not needed now: browsers reuse this to load pages faster.");

        if (dropped > 0)
        {
            context.Logger.Info(
                $"Left {dropped} browser cache locations unticked: the drive has room and none is oversized.",
                Id);
        }

        var running = _runningBrowsers();
        if (running.Count > 0)
        {
            // The count picks "is" or "are"; with two it reads e.g. "Google Chrome and Firefox are
            // open".
            warnings.Add(string.Join(" and ", running) + " " + (running.Count == 1 ? "is" : "are")
                + " open. Most of the cache will stay locked until you close it.");
        }

        await Task.CompletedTask;
        context.Report(Id, "Done", 100);

        var reclaimable = changes.Sum(c => c.BytesReclaimed);
        return new AnalysisResult
        {
            ModuleId = Id,
            Summary = changes.Count == 0
                ? "No browser cache worth clearing was found."
                : dropped == changes.Count
                    ? "Found " + ByteSize.Format(reclaimable) + " of browser cache. Not ticked: your drive has "
                        + "room, and browsers reuse it to load pages faster."
                    : $"Found {ByteSize.Format(reclaimable)} of browser cache across {changes.Count} locations.",
            Changes = changes,
            Warnings = warnings
        };
    }

    public async Task<ExecutionResult> ExecuteAsync(ModuleContext context, AnalysisResult analysis, CancellationToken cancellationToken)
    {
        var warnings = new List<string>();
        var errors = new List<string>();
        // Read again here instead of being carried over from the analysis, so the guard checks
        // against the folder as it is now.
        var localAppData = _localAppData();

        // Only selected changes, and anything that does not look exactly like a known cache
        // folder in its profile is refused rather than deleted, even if a plan was built
        // incorrectly.
        var approved = new List<PlannedChange>();
        // Every selected change is guarded one at a time; a refused one becomes an error and does
        // not stop the others.
        foreach (var change in analysis.Changes.Where(c => c.Selected))
        {
            if (IsAllowedCacheTarget(localAppData, change.Target, out var why))
            {
                approved.Add(change);
                continue;
            }

            errors.Add($"Refused to clear {change.Target}: {why}.");
            context.Logger.Warning("Refused to clear " + change.Target, Id, "browser data guard: " + why);
        }

        var running = _runningBrowsers();
        if (running.Count > 0)
        {
            warnings.Add(string.Join(" and ", running) + " was open, so much of the cache was in use.");
        }

        var (applied, skipped, freed) = CleanupScanner.Execute(
            approved, context, Id, warnings, errors, cancellationToken);

        await Task.CompletedTask;
        return new ExecutionResult
        {
            ModuleId = Id,
            Succeeded = errors.Count == 0,
            Summary = "Cleared " + ByteSize.Format(freed) + " of browser cache"
                + (skipped > 0 ? ". " + Words.Count(skipped, "item was", "items were") + " in use and left alone." : ".")
                + " Your sign ins and bookmarks are untouched.",
            ChangesApplied = applied,
            ChangesSkipped = skipped,
            BytesReclaimed = freed,
            Warnings = warnings,
            Errors = errors
        };
    }

    public Task<ExecutionResult> UndoAsync(ModuleContext context, UndoToken token, CancellationToken cancellationToken)
        => Task.FromResult(ExecutionResult.Blocked(
            Id, "Cleared cache cannot be brought back. Pages will simply load from the web the first time."));

    private sealed record BrowserFamily(string Name, string UserDataPath, string ProcessName);
}
