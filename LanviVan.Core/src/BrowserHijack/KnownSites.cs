using System.Linq;

namespace LanviVan.Core.BrowserHijack;

/// <summary>
/// The web sites the checks in this folder ask after under more than one name:
/// the search engines, the sites of security companies, the sites a browser or
/// Windows must be able to reach for updates, and the familiar portals a browser
/// starts with.
/// </summary>
public static class KnownSites
{
    /// <summary>
    /// Matches the domain itself or any name under it at a dot, so "x.avast.com" counts but
    /// "notavast.com" does not. The domain is expected in lower case with no trailing dot.
    /// </summary>
    public static bool IsOrUnder(string? host, string domain)
    {
        if (string.IsNullOrWhiteSpace(host))
            return false;
        string h = host.Trim().TrimEnd('.').ToLowerInvariant();
        string d = domain.ToLowerInvariant();
        return h == d || h.EndsWith("." + d, StringComparison.Ordinal);
    }

    /// <summary>The name a web address goes to, with no scheme, port or path.</summary>
    public static string? HostOf(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null;
        // Quotes around the whole value are removed before it is read.
        string text = url.Trim().Trim('"');
        // Braces are taken out before the address is read.
        text = text.Replace("{", "", StringComparison.Ordinal).Replace("}", "", StringComparison.Ordinal);
        // A bare name gets a scheme so that Uri can parse it. For "bing.com/search" the host comes
        // out as "bing.com".
        if (!text.Contains("://", StringComparison.Ordinal))
            text = "https://" + text;
        // Any text Uri cannot read as an absolute address, or one with no host, gives null.
        return Uri.TryCreate(text, UriKind.Absolute, out Uri? uri) && !string.IsNullOrEmpty(uri.Host)
            ? uri.Host.ToLowerInvariant()
            : null;
    }

    /// <summary>The search engine a name or an address goes to, or null if it is none.</summary>
    public static string? SearchEngineName(string? urlOrHost)
    {
        string? host = HostOf(urlOrHost);
        foreach ((string domain, string name) in SearchEngines)
        {
            if (IsOrUnder(host, domain))
                return name;
        }
        // Google has a search site under many country domains.
        return host is not null && GoogleCountry(host) ? "Google" : null;
    }

    private static bool GoogleCountry(string host)
    {
        string[] parts = host.Split('.');
        int i = Array.LastIndexOf(parts, "google");
        if (i < 0)
            return false;
        string[] rest = parts.Skip(i + 1).ToArray();
        // Either one label of two or three letters, or two such labels where the first is "co" or
        // "com".
        return rest.Length is 1 or 2 && rest.All(r => r.Length is >= 2 and <= 3)
               && (rest.Length == 1 || rest[0] is "co" or "com");
    }

    /// <summary>Whether the name is the site of a company that makes security software.</summary>
    public static bool IsSecuritySite(string host) => SecuritySites.Any(d => IsOrUnder(host, d));

    /// <summary>Whether the name is one the browser or Windows Update must be able to reach.</summary>
    public static bool IsUpdateSite(string host) => UpdateSites.Any(d => IsOrUnder(host, d));

    /// <summary>Whether the address is a page of the browser itself rather than of a web site.</summary>
    public static bool IsBrowserPage(string? url)
        => !string.IsNullOrWhiteSpace(url)
           && BrowserPages.Any(p => url.Trim().StartsWith(p, StringComparison.OrdinalIgnoreCase));

    /// <summary>A search engine or one of the familiar portals a browser starts with.</summary>
    public static bool IsFamiliarPage(string? url)
    {
        if (IsBrowserPage(url))
            return true;
        string? host = HostOf(url);
        // Hosts the lists do not know are never familiar. A null host fails every check here.
        return SearchEngineName(host) is not null
               || FamiliarPortals.Any(d => IsOrUnder(host, d));
    }

    // ------------------------------------------------------------------ data

    internal static readonly (string domain, string name)[] SearchEngines =
    [
        ("google.com", "Google"), ("google.co.kr", "Google"), ("google.co.uk", "Google"),
        ("google.ca", "Google"), ("google.de", "Google"), ("google.fr", "Google"),
        ("google.co.jp", "Google"), ("google.com.au", "Google"),
        ("bing.com", "Bing"), ("duckduckgo.com", "DuckDuckGo"), ("yahoo.com", "Yahoo"),
        ("yahoo.co.jp", "Yahoo Japan"), ("ecosia.org", "Ecosia"), ("search.brave.com", "Brave Search"),
        ("startpage.com", "Startpage"), ("yandex.com", "Yandex"), ("yandex.ru", "Yandex"),
        ("baidu.com", "Baidu"), ("naver.com", "Naver"), ("daum.net", "Daum"),
        ("qwant.com", "Qwant"), ("kagi.com", "Kagi"), ("you.com", "You.com"),
        ("perplexity.ai", "Perplexity"), ("seznam.cz", "Seznam"), ("search.aol.com", "AOL"),
        ("chatgpt.com", "ChatGPT search"),
    ];

    /// <summary>
    /// Subdomains match as well, so "safebrowsing.google.com" makes no difference to how google.com
    /// itself is classed.
    /// </summary>
    internal static readonly string[] SecuritySites =
    [
        "malwarebytes.com", "malwarebytes.org", "avast.com", "avg.com", "kaspersky.com",
        "norton.com", "symantec.com", "mcafee.com", "eset.com", "bitdefender.com",
        "sophos.com", "hitmanpro.com", "trendmicro.com", "f-secure.com", "withsecure.com",
        "emsisoft.com", "virustotal.com", "safebrowsing.googleapis.com", "safebrowsing.google.com",
        "webroot.com", "avira.com", "pandasecurity.com", "zonealarm.com",
        "superantispyware.com", "bleepingcomputer.com", "ahnlab.com", "estsecurity.com",
        "hauri.co.kr", "spybot.info", "safer-networking.org",
    ];

    /// <summary>
    /// Some entries here sit under others, such as "download.windowsupdate.com" under
    /// "windowsupdate.com". These extra entries change nothing about what matches.
    /// </summary>
    internal static readonly string[] UpdateSites =
    [
        "windowsupdate.com", "windowsupdate.microsoft.com", "update.microsoft.com",
        "download.windowsupdate.com", "delivery.mp.microsoft.com", "dl.delivery.mp.microsoft.com",
        "definitionupdates.microsoft.com", "wdcp.microsoft.com", "wdcpalt.microsoft.com",
        "smartscreen.microsoft.com", "smartscreen-prod.microsoft.com", "urs.microsoft.com",
        "go.microsoft.com", "download.microsoft.com", "wd.microsoft.com",
        "security.microsoft.com", "microsoftsecurity.com",
        "update.googleapis.com", "tools.google.com", "dl.google.com",
        "edge.microsoft.com", "msedge.api.cdp.microsoft.com",
    ];

    /// <summary>
    /// These are matched as prefixes without regard to case, so "about:" covers every about: page.
    /// </summary>
    internal static readonly string[] BrowserPages =
    [
        "chrome://", "edge://", "brave://", "vivaldi://", "about:",
        "chrome-search://", "chrome-extension://",
    ];

    /// <summary>
    /// Any name under one of these counts as well, so "mail.yahoo.com" is familiar.
    /// </summary>
    internal static readonly string[] FamiliarPortals =
    [
        "msn.com", "yahoo.com", "google.com", "bing.com", "duckduckgo.com", "naver.com",
        "daum.net", "aol.com", "outlook.com", "office.com", "microsoft365.com", "live.com",
        "start.me", "ecosia.org", "startpage.com",
    ];
}
