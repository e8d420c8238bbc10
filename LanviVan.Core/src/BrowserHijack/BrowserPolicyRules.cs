using System;
using System.Collections.Generic;
using System.Linq;
using LanviVan.Core.Platform;

namespace LanviVan.Core.BrowserHijack;

/// <summary>What the two common browser policy shapes say, once the mechanism (registry, plist or JSON) is stripped away.
///
/// An administrator may set the same rule in more than one place: specific keys alongside the general `ExtensionSettings` object,
/// and both are read. Two lists look alike but are not: Firefox's `Homepage.Additional` extends the homepage, while Chromium's
/// `RestoreOnStartupURLs` sets the startup pages, so they are reported as different kinds.</summary>
public static class BrowserPolicyRules {
    /// <summary>The policy of Chromium-based browsers: forced extensions, search engine, homepage, startup pages, new tab page, proxy and secure DNS. For secure DNS, any mode other than `off` counts, and the host reported is the one of the first template.</summary>
    public static IReadOnlyList<PolicyHit> Chromium(PolicyTree tree) {
        ArgumentNullException.ThrowIfNull(tree);
        var hits = new List<PolicyHit>();
        // Entries from the specific force list come first, so their order is kept ahead of any
        // added from the general settings object.
        var forced = tree.List("ExtensionInstallForcelist").Select(ForcedEntry).ToList();
        var source = new List<string>();
        if (forced.Count > 0) source.Add("ExtensionInstallForcelist");
        var settings = ForcedBySettings(tree, "ExtensionSettings", "update_url");
        if (settings.Count > 0) {
            forced.AddRange(settings);
            source.Add("ExtensionSettings");
        }
        // The hit counts as store-only just when every entry, from either source, comes from a
        // store; one entry from elsewhere clears it.
        if (forced.Count > 0) hits.Add(new(PolicyKind.ForcedExtensions, source, forced.Select(f => f.Shown).ToList(), forced.All(f => f.FromStore)));

        string? searchUrl = tree.Text("DefaultSearchProviderSearchURL");
        string? engineName = tree.Text("DefaultSearchProviderName");
        if (searchUrl != null || engineName != null) {
            string? host = KnownSites.HostOf(searchUrl);
            // With both a name and a readable host the two are joined, as "Name (host)"; otherwise
            // the name, then the host, then the raw search address is shown, one of which is set
            // here.
            string shown = engineName != null && host != null ? engineName + " (" + host + ")" : engineName ?? host ?? searchUrl!;
            // Every top-level name starting with the prefix is listed, so related search provider
            // keys are counted as covered and kept out of the unlisted policies.
            hits.Add(new(PolicyKind.SearchEngine, tree.TopLevelNames().Where(n => n.StartsWith("DefaultSearchProvider", StringComparison.OrdinalIgnoreCase)).ToList(), [shown]));
        }

        string? homepage = tree.Text("HomepageLocation");
        if (homepage != null) hits.Add(new(PolicyKind.Homepage, Present(tree, "HomepageLocation", "HomepageIsNewTabPage"), [homepage]));

        var startup = tree.List("RestoreOnStartupURLs");
        if (startup.Count > 0) hits.Add(new(PolicyKind.StartupPages, Present(tree, "RestoreOnStartupURLs", "RestoreOnStartup"), startup));

        string? newTab = tree.Text("NewTabPageLocation");
        if (newTab != null) hits.Add(new(PolicyKind.NewTabPage, ["NewTabPageLocation"], [newTab]));

        // A value set at the top level wins over the same field inside the combined proxy object.
        string? proxyServer = tree.Text("ProxyServer") ?? tree.Text("ProxySettings", "ProxyServer");
        string? pacUrl = tree.Text("ProxyPacUrl") ?? tree.Text("ProxySettings", "ProxyPacUrl");
        string? mode = tree.Text("ProxyMode") ?? tree.Text("ProxySettings", "ProxyMode");
        // A mode alone counts only when it sends traffic through a server or a setup script; other
        // modes with no server or script are not reported.
        if (proxyServer != null || pacUrl != null || mode is "fixed_servers" or "pac_script")
            hits.Add(new(PolicyKind.Proxy, Present(tree, ProxyNames), [proxyServer ?? (pacUrl != null ? "setup script " + pacUrl : "mode " + mode!)]));

        string? doh = tree.Text("DnsOverHttpsTemplates");
        // A missing mode is not `off`, so templates with no mode set are still reported.
        if (doh != null && !string.Equals(tree.Text("DnsOverHttpsMode"), "off", StringComparison.OrdinalIgnoreCase))
            hits.Add(new(PolicyKind.SecureDns, Present(tree, "DnsOverHttpsTemplates", "DnsOverHttpsMode"), [KnownSites.HostOf(doh.Split(' ')[0]) ?? doh]));
        return hits;
    }

    /// <summary>Firefox's policy, read into the same kinds of hit.</summary>
    public static IReadOnlyList<PolicyHit> Firefox(PolicyTree tree) {
        ArgumentNullException.ThrowIfNull(tree);
        var hits = new List<PolicyHit>();
        var forced = tree.List("Extensions", "Install").Select(u => new ForcedExtension(ShortAddress(u), IsMozillaAddon(u))).ToList();
        var source = new List<string>();
        if (forced.Count > 0) source.Add("Extensions");
        var settings = ForcedBySettings(tree, "ExtensionSettings", "install_url");
        if (settings.Count > 0) {
            forced.AddRange(settings);
            source.Add("ExtensionSettings");
        }
        if (forced.Count > 0) hits.Add(new(PolicyKind.ForcedExtensions, source, forced.Select(f => f.Shown).ToList(), forced.All(f => f.FromStore)));

        var custom = tree.Fields("URLTemplate", "SearchEngines", "Add");
        string? @default = tree.Text("SearchEngines", "Default");
        if (custom.Count > 0 || @default != null) {
            var shown = new List<string>();
            if (@default != null) shown.Add(@default);
            // The default engine is listed first, and custom engines whose host matches an entry
            // already listed, ignoring case, are dropped.
            shown.AddRange(custom.Select(e => KnownSites.HostOf(e) ?? e).Where(h => !shown.Contains(h, StringComparer.OrdinalIgnoreCase)));
            hits.Add(new(PolicyKind.SearchEngine, ["SearchEngines"], shown));
        }

        string? home = tree.Text("Homepage", "URL");
        if (home != null) {
            var pages = new List<string> { home };
            pages.AddRange(tree.List("Homepage", "Additional"));
            hits.Add(new(PolicyKind.Homepage, ["Homepage"], pages));
        }

        string? mode = tree.Text("Proxy", "Mode");
        string? proxyServer = tree.Text("Proxy", "HTTPProxy") ?? tree.Text("Proxy", "SOCKSProxy");
        string? pacUrl = tree.Text("Proxy", "AutoConfigURL");
        // An explicit mode other than manual or automatic script hides any server or script also
        // set; only with no mode does a server or script alone count.
        if (mode is "manual" or "autoConfig" || (mode == null && (proxyServer ?? pacUrl) != null))
            hits.Add(new(PolicyKind.Proxy, ["Proxy"], [proxyServer ?? (pacUrl != null ? "setup script " + pacUrl : "mode " + mode!)]));

        string? doh = tree.Text("DNSOverHTTPS", "ProviderURL");
        // Both the text "false" in any case and "0" turn the setting off; any other value, or
        // none, leaves it on.
        if (doh != null && !string.Equals(tree.Text("DNSOverHTTPS", "Enabled"), "false", StringComparison.OrdinalIgnoreCase) && tree.Text("DNSOverHTTPS", "Enabled") is not "0")
            hits.Add(new(PolicyKind.SecureDns, ["DNSOverHTTPS"], [KnownSites.HostOf(doh) ?? doh]));
        return hits;
    }

    /// <summary>Policies present in the tree but not covered by any hit, reported by name alone.</summary>
    public static IReadOnlyList<string> Others(PolicyTree tree, IEnumerable<PolicyHit> hits) {
        var used = hits.SelectMany(h => h.Names).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Names are compared ignoring case, matching how each hit records its names.
        return tree.TopLevelNames().Where(n => !used.Contains(n)).ToList();
    }

    /// <summary>One item of Chromium's force list: an id, optionally followed by `;` and an update URL. An entry updated from anywhere but the store shows the host it comes from.</summary>
    private static ForcedExtension ForcedEntry(string entry) {
        // Only the first `;` splits, so an update address that itself holds `;` stays whole; both
        // parts are trimmed.
        string[] parts = entry.Split(';', 2, StringSplitOptions.TrimEntries);
        string id = parts[0];
        // An id with no update address, or an empty one, is treated as coming from the store.
        if (parts.Length == 1 || string.IsNullOrWhiteSpace(parts[1])) return new(id, true);
        string source = parts[1];
        bool store = BrowserExtensions.IsStoreUpdateUrl(source);
        return new(store ? id : id + " (from " + (KnownSites.HostOf(source) ?? source) + ")", store);
    }

    /// <summary>The extensions a general `ExtensionSettings` object installs (`force_installed` or `normal_installed`); other modes install nothing and are skipped. An entry whose address is not a store shows the host it comes from.</summary>
    private static List<ForcedExtension> ForcedBySettings(PolicyTree tree, string policy, string addressField) {
        var forced = new List<ForcedExtension>();
        foreach (string id in tree.Children(policy)) {
            string? mode = tree.Text(policy, id, "installation_mode");
            // A missing mode is skipped too, since it matches neither installing mode.
            if (mode is not ("force_installed" or "normal_installed")) continue;
            string? address = tree.Text(policy, id, addressField);
            // No address counts as a store, and both the Chromium store and the Firefox catalogue
            // are accepted, so the same helper serves both browsers.
            bool store = address == null || BrowserExtensions.IsStoreUpdateUrl(address) || IsMozillaAddon(address);
            forced.Add(new(store ? id : id + " (from " + (KnownSites.HostOf(address) ?? address) + ")", store));
        }
        return forced;
    }

    /// <summary>Whether the address is on addons.mozilla.org, Firefox's public catalogue.</summary>
    private static bool IsMozillaAddon(string address) => KnownSites.IsOrUnder(KnownSites.HostOf(address), "addons.mozilla.org");

    /// <summary>A web address shows as its file name and host, or as the host alone; an address without a host is shown as given.</summary>
    private static string ShortAddress(string address) {
        string? host = KnownSites.HostOf(address);
        // Both kinds of slash split, and empty pieces are skipped, so a trailing slash still
        // yields the last real segment.
        string? file = address.Split('/', '\\').LastOrDefault(p => p.Length > 0);
        return host is null ? address : file is not null && !file.Equals(host, StringComparison.OrdinalIgnoreCase) ? file + " (from " + host + ")" : host;
    }

    private static IReadOnlyList<string> Present(PolicyTree tree, params string[] names) => tree.TopLevelNames().Where(n => names.Contains(n, StringComparer.OrdinalIgnoreCase)).ToList();

    private static readonly string[] ProxyNames = ["ProxySettings", "ProxyMode", "ProxyServer", "ProxyPacUrl", "ProxyBypassList", "ProxyServerMode"];

    /// <summary>One forced-install entry as the user is shown it, and whether it comes from a store.</summary>
    private sealed record ForcedExtension(string Shown, bool FromStore);
}
