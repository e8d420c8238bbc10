using System.Text;
using System.Text.RegularExpressions;

namespace LanviVan.Core.BrowserHijack;

/// <summary>
/// A browser is not told what to open on its own. It is started, and what it
/// is started with arrives on its command line.
/// </summary>
public static class BrowserLaunch
{
    /// <summary>
    /// The browsers this check knows the arguments of, by program file name.
    /// Matching is on the file name alone.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Programs =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["chrome.exe"]       = "Google Chrome",
            ["chrome_proxy.exe"] = "Google Chrome",
            ["msedge.exe"]       = "Microsoft Edge",
            ["msedge_proxy.exe"] = "Microsoft Edge",
            ["brave.exe"]        = "Brave",
            ["firefox.exe"]      = "Firefox",
            ["vivaldi.exe"]      = "Vivaldi",
            ["opera.exe"]        = "Opera",
            ["iexplore.exe"]     = "Internet Explorer",
        };

    /// <summary>Switches handed over in every shortcut that opens a profile, a window, or an installed PWA.</summary>
    private static readonly HashSet<string> Ordinary = new(StringComparer.OrdinalIgnoreCase)
    {
        "--profile-directory", "--app-id", "--app-url", "--app-launch-source",
        "--app-run-on-os-login-mode", "--app-launch-url-for-shortcuts-menu-item",
        "--new-window", "--incognito", "--inprivate", "-inprivate", "--guest", "--start-maximized",
        "--no-startup-window", "--win-session-start", "--restore-last-session",
        "--from-installer", "--do-not-de-elevate", "--flag-switches-begin", "--flag-switches-end",
        "-no-remote", "--no-remote", "-private-window", "--private-window",
        "-new-window", "--new-tab", "-new-tab", "-safe-mode", "--safe-mode", "-allow-downgrade",
        "--side-panel",
    };

    /// <summary>Switches whose value may come as the next argument.</summary>
    private static readonly HashSet<string> TakesValue = new(StringComparer.OrdinalIgnoreCase)
    {
        "-P", "-p", "--profile", "-profile", "--ProfileManager",
    };

    /// <summary>
    /// What it is for when a shortcut carries one. Each of these is a way of
    /// changing what the browser is, not a tidy-up of how it was written:
    /// loading code from a folder of the attacker's, running a second
    /// instance with its own settings, switching off what would catch it.
    /// </summary>
    private static readonly Dictionary<string, string> Hijacking = new(StringComparer.OrdinalIgnoreCase)
    {
        ["--load-extension"]         = "Loads an extension from a folder on this computer, never from a store.",
        ["--disable-extensions-except"] = "Turns off your extensions except the one it names.",
        ["--disable-extensions"]     = "Turns off your extensions, ad blockers included.",
        ["--proxy-server"]           = "Sends your browsing through another server.",
        ["--proxy-pac-url"]          = "Sends your browsing through a setup script from another server.",
        ["--host-resolver-rules"]    = "Sends websites to addresses of its own choosing.",
        ["--user-data-dir"]          = "Opens a separate copy of the browser's settings, not your own.",
        ["--remote-debugging-port"]  = "Lets another program take control of the browser and read its pages.",
        ["--remote-debugging-pipe"]  = "Lets another program take control of the browser and read its pages.",
        ["--silent-debugger-extension-api"] = "Lets an extension take control of pages without the usual warning bar.",
        ["--disable-web-security"]   = "Turns off the protection that keeps one website from reading another.",
        ["--homepage"]               = "Forces a home page.",
    };

    /// <summary>The reason given for an address handed to the browser in a shortcut.</summary>
    internal const string AddressReason = "Opens a website every time the browser starts this way.";

    /// <summary>The browser a shortcut's target is, by its file name alone - path, quotes and case aside.</summary>
    public static string? BrowserFor(string? programPath)
    {
        // Null, empty or blank paths name no browser, so callers get null rather than reaching
        // GetFileName with nothing to read.
        if (string.IsNullOrWhiteSpace(programPath)) return null;
        // Spaces are trimmed before quotes, so a target written as "C:\Program
        // Files\...\chrome.exe" with padding still reduces to chrome.exe. The dictionary lookup
        // ignores case.
        var name = Path.GetFileName(programPath.Trim().Trim('"'));
        return Programs.TryGetValue(name, out var known) ? known : null;
    }

    /// <summary>A command line split into its arguments, keeping a quoted one whole.</summary>
    public static IReadOnlyList<string> Split(string? arguments)
    {
        var parts = new List<string>();
        if (string.IsNullOrWhiteSpace(arguments)) return parts;
        var current = new StringBuilder();
        var quoted = false;
        foreach (var c in arguments)
        {
            // A quote only flips the state. It still falls through to the append, so quotes stay
            // inside the part and callers trim them. For example, --a="b c" d gives two parts:
            // --a="b c" and d.
            if (c == '"') quoted = !quoted;
            if (c is ' ' or '\t' && !quoted)
            {
                // A run of spaces or tabs yields no empty parts.
                if (current.Length > 0) { parts.Add(current.ToString()); current.Clear(); }
            }
            else current.Append(c);
        }
        // The last argument has no trailing separator to flush it, so it is added here.
        if (current.Length > 0) parts.Add(current.ToString());
        return parts;
    }

    /// <summary>An address written anywhere in a command line - a website rather than a switch.</summary>
    public static bool IsAddress(string part)
    {
        var value = part.Trim().Trim('"');
        // Anything starting with - or / is a switch and is never taken as an address.
        if (value.Length == 0 || value.StartsWith('-') || value.StartsWith('/')) return false;
        if (Scheme.IsMatch(value)) return true;
        // Without a scheme, a dotted name ending in two or more letters counts, such as
        // example.com/x. A backslash marks a file path and .exe marks a program, so both are
        // excluded.
        return !value.Contains('\\') && DomainLike.IsMatch(value) && !value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
    }

    private static readonly Regex Scheme = new(@"^[a-z][a-z0-9+.\-]*://", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static readonly Regex DomainLike = new(@"^(www\.)?[a-z0-9\-]+(\.[a-z0-9\-]+)*\.[a-z]{2,}(:\d+)?([/?#].*)?$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>Every argument a browser shortcut carries, each judged apart.</summary>
    public static LaunchReview Review(string? arguments)
    {
        var parts = Split(arguments);
        var judged = new List<LaunchPart>();
        for (var i = 0; i < parts.Count; i++)
        {
            var raw = parts[i];
            var value = raw.Trim('"');
            // Only the text before the first = is the switch name, so --proxy-server=host:8080 is
            // looked up as --proxy-server.
            var name = value.Split('=', 2)[0];

            // The switches that take a value, when it came as the next part
            // rather than as name=value. Judged with what they point at.
            if (TakesValue.Contains(name) && !value.Contains('='))
            {
                // Advancing i here consumes the value part, so it is never judged as an address or
                // an unknown setting.
                judged.Add(new LaunchPart(raw, LaunchConcern.None, null));
                if (i + 1 < parts.Count) judged.Add(new LaunchPart(parts[++i], LaunchConcern.None, null));
                continue;
            }

            // Hijacking switches are checked before ordinary switches and addresses, so they are
            // flagged whatever else they might resemble.
            if (Hijacking.TryGetValue(name, out var what))
            {
                judged.Add(new LaunchPart(raw, LaunchConcern.Hijack, what));
                continue;
            }

            if (Ordinary.Contains(name) || value.StartsWith("/prefetch:", StringComparison.OrdinalIgnoreCase))
            {
                judged.Add(new LaunchPart(raw, LaunchConcern.None, null));
                continue;
            }

            // The browser's own pages are only unusual. Any other address is a hijack carrying
            // AddressReason, the exact string that OnlyAddresses compares against.
            if (IsAddress(value))
            {
                judged.Add(KnownSites.IsBrowserPage(value)
                    ? new LaunchPart(raw, LaunchConcern.Unusual, "Opens one of the browser's own pages.")
                    : new LaunchPart(raw, LaunchConcern.Hijack, AddressReason));
                continue;
            }

            // Markers that carry no address of their own: a bare -url,
            // -osint, or the end-of-switches marker.
            if (value.Equals("-url", StringComparison.OrdinalIgnoreCase)
                || value.Equals("-osint", StringComparison.OrdinalIgnoreCase) || value == "--")
            {
                judged.Add(new LaunchPart(raw, LaunchConcern.None, null));
                continue;
            }

            // Anything unrecognised ends up here. It is reported, but Cleaned keeps it because it
            // is not a hijack.
            judged.Add(new LaunchPart(raw, LaunchConcern.Unusual, "A setting this check does not know."));
        }
        return new LaunchReview(judged);
    }

    /// <summary>
    /// True when Explorer, Command Prompt or rundll32 is handed a web address,
    /// which opens that website in the default browser.
    /// </summary>
    public static bool OpensWebsiteIndirectly(string? programPath, string? arguments)
    {
        // A null path becomes an empty name, which matches none of the three programs below.
        var program = Path.GetFileName((programPath ?? "").Trim().Trim('"'));
        if (!program.Equals("explorer.exe", StringComparison.OrdinalIgnoreCase)
            && !program.Equals("cmd.exe", StringComparison.OrdinalIgnoreCase)
            && !program.Equals("rundll32.exe", StringComparison.OrdinalIgnoreCase)) return false;
        // Only schemes beginning with http count here. IsAddress is wider, accepting bare domains
        // and any scheme.
        return Split(arguments).Any(p => Scheme.IsMatch(p.Trim('"')) && p.Trim('"').StartsWith("http", StringComparison.OrdinalIgnoreCase));
    }
}
