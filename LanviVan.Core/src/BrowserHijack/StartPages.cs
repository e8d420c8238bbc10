using System.Text.Json;
using System.Text.RegularExpressions;

namespace LanviVan.Core.BrowserHijack;

/// <summary>The names a browser's preferences call what decides what the
/// user gets - where the search lands and what opens at startup - and the reading of each.</summary>
public static partial class StartPages
{
    /// <summary><c>restore_on_startup</c> = 4, the value Preferences holds for "open specific pages":
    /// the switch that decides whether <c>startup_urls</c> opens at all.</summary>
    private const int OpenSpecificPages = 4;

    /// <summary>The start-page facts of a Chromium profile, read from Preferences and Secure Preferences.</summary>
    public static StartSettings FromChromium(JsonElement? preferences, JsonElement? securePreferences = null)
    {
        // Effective values: Preferences first, then Secure Preferences. Where both spell a fact Preferences wins.
        static string? Effective(string[] path, JsonElement? preferences, JsonElement? securePreferences) => Text(preferences, path) ?? Text(securePreferences, path);

        // Each of these falls back to Secure Preferences only when Preferences lacks the value as
        // a string.
        string? name = Effective(["default_search_provider_data", "template_url_data", "short_name"], preferences, securePreferences);
        string? url = Effective(["default_search_provider_data", "template_url_data", "url"], preferences, securePreferences);
        string? homepage = Effective(["homepage"], preferences, securePreferences);
        // With neither file stating it, the homepage is taken to be the new-tab page.
        bool newTab = Bool(preferences, "homepage_is_newtabpage") ?? Bool(securePreferences, "homepage_is_newtabpage") ?? true;
        int? restore = Int(preferences, "session", "restore_on_startup") ?? Int(securePreferences, "session", "restore_on_startup");
        List<string> pages = Strings(preferences, "session", "startup_urls");
        // Startup pages are taken whole from one file, never merged; Secure Preferences is read
        // only when Preferences yields none.
        if (pages.Count == 0) pages = Strings(securePreferences, "session", "startup_urls");
        // Any restore mode but 4, or none at all, means startup_urls does not open.
        return new StartSettings(name, url, string.IsNullOrWhiteSpace(homepage) ? null : homepage.Trim(), newTab, restore == OpenSpecificPages, pages);
    }

    /// <summary>The <c>user_pref("name", value);</c> lines of a Firefox prefs file, by name - a quoted
    /// value is unquoted and unescaped, any other value kept as written.</summary>
    public static IReadOnlyDictionary<string, string> FirefoxPrefs(string? text)
    {
        // Pref names are matched case-sensitively, as Firefox does.
        Dictionary<string, string> prefs = new(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(text)) return prefs;
        foreach (Match m in UserPref().Matches(text))
        {
            string value = m.Groups["value"].Value.Trim();
            // Only a fully quoted value is unescaped; numbers and booleans such as 1 or true pass
            // through as written.
            if (value.Length >= 2 && value[0] == '"' && value[^1] == '"')
                value = value[1..^1].Replace("\\\"", "\"").Replace("\\\\", "\\");
            // A repeated pref keeps its last occurrence in the file.
            prefs[m.Groups["name"].Value] = value;
        }
        return prefs;
    }

    /// <summary>The same facts out of Firefox's pref names - Firefox names no search engine here,
    /// so only the homepage and the startup pages are read.</summary>
    public static StartSettings FromFirefox(IReadOnlyDictionary<string, string> prefs)
    {
        // Firefox accepts several homepages joined in one pref, "|"-separated.
        prefs.TryGetValue("browser.startup.homepage", out string? homepage);
        // A browser-internal homepage counts as no homepage, leaving the page list empty and the
        // new-tab flag set.
        List<string> pages = string.IsNullOrWhiteSpace(homepage) || KnownSites.IsBrowserPage(homepage) ? [] :
            [.. homepage.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];
        prefs.TryGetValue("browser.startup.page", out string? startup);
        // browser.startup.page = "1" means open the homepage at startup; it counts only when a
        // real homepage exists.
        return new StartSettings(null, null, pages.FirstOrDefault(), pages.Count == 0, startup == "1" && pages.Count > 0, pages);
    }

    /// <summary>The user.js entries that pin what a session opens or where it goes - an unfamiliar
    /// homepage, a proxy (manual or autoconfig), search prefs and the new-tab URL - as
    /// <c>name = value</c> lines, leaving out blank and "0" values.</summary>
    public static IReadOnlyList<string> UserJsOverrides(IReadOnlyDictionary<string, string> userJs) =>
        userJs
            .Where(kv => (kv.Key == "browser.startup.homepage" && !KnownSites.IsFamiliarPage(kv.Value))
                      || (kv.Key == "network.proxy.type" && kv.Value is "1" or "2")
                      || kv.Key is "network.proxy.autoconfig_url" or "network.proxy.http" or "network.proxy.ssl"
                      || kv.Key.StartsWith("browser.search.", StringComparison.Ordinal)
                      || kv.Key.StartsWith("browser.newtab.url", StringComparison.Ordinal))
            .Where(kv => !string.IsNullOrWhiteSpace(kv.Value) && kv.Value != "0")
            .Select(kv => kv.Key + " = " + kv.Value)
            .ToList();

    /// <summary>What a search URL names. <c>/yhs/</c>, <c>hspart=</c> and <c>/yhs-</c> mark a partner
    /// feed, so a known engine carrying one of them is a partner feed rather than a familiar engine;
    /// the partner markers are read before the familiar verdict is granted.</summary>
    public static SearchVerdict JudgeSearch(string? url)
    {
        // A blank URL pins nothing, so the browser's own engine applies.
        if (string.IsNullOrWhiteSpace(url)) return SearchVerdict.BrowserDefault;   // nothing pinned
        if (KnownSites.IsBrowserPage(url)) return SearchVerdict.BrowserDefault;    // the browser restating itself
        // Anything not a recognized engine is unfamiliar without checking partner markers.
        if (KnownSites.SearchEngineName(url) == null) return SearchVerdict.Unfamiliar;
        string u = url.ToLowerInvariant();
        // Markers are matched on the lowercased URL, so "HSPART=" counts too.
        return u.Contains("/yhs/", StringComparison.Ordinal) || u.Contains("hspart=", StringComparison.Ordinal) || u.Contains("/yhs-", StringComparison.Ordinal)
            ? SearchVerdict.PartnerFeed
            : SearchVerdict.Familiar;
    }

    /// <summary>The pages a session opens - homepage then startup pages - that name an unfamiliar site.
    /// New-tab-page and empty homepages name nothing and are not returned.</summary>
    public static IReadOnlyList<string> UnfamiliarPages(StartSettings s)
    {
        List<string> pages = [];
        // A homepage flagged as the new-tab page is never opened, so it is not reported.
        if (s.Homepage is not null && !s.HomepageIsNewTab) pages.Add(s.Homepage);
        if (s.StartupOpensPages) pages.AddRange(s.StartupPages);
        // Repeats differing only in case are reported once, first occurrence kept.
        return pages.Where(p => !KnownSites.IsFamiliarPage(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static bool TryGet(JsonElement? root, out JsonElement value, params string[] path)
    {
        value = default;
        if (root is null) return false;
        value = root.Value;
        foreach (string key in path)
            if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(key, out value)) return false;
        return true;
    }

    private static string? Text(JsonElement? root, params string[] path)
        => TryGet(root, out JsonElement v, path) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static bool? Bool(JsonElement? root, params string[] path)
        => TryGet(root, out JsonElement v, path) && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : null;

    private static int? Int(JsonElement? root, params string[] path)
        => TryGet(root, out JsonElement v, path) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n) ? n : null;

    private static List<string> Strings(JsonElement? root, params string[] path)
        => TryGet(root, out JsonElement v, path) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).Where(s => s.Length > 0).ToList()
            : [];

    /// <summary>
    /// Multiline anchors each match to a line start, so commented-out or mid-line calls are not
    /// matched; the lazy value stops at the first ");".
    /// </summary>
    [GeneratedRegex("^\\s*user_pref\\(\\s*\"(?<name>[^\"]+)\"\\s*,\\s*(?<value>.+?)\\s*\\)\\s*;", RegexOptions.Multiline | RegexOptions.CultureInvariant)]
    private static partial Regex UserPref();
}
