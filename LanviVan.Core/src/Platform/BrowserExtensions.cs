using System.Text.Json;
using System.Text.RegularExpressions;

namespace LanviVan.Core.Platform;

/// Reads the extensions each browser has installed, from the profiles' own
/// settings files and the extensions' manifests.
///
/// Only what is installed is read here, never the browsing history.
public static class BrowserExtensions
{
    /// Every browser whose profile folder this tool knows how to read.
    public static readonly (string Name, string Folder)[] ChromiumBrowsers =
    [
        ("Google Chrome", @"Google\Chrome\User Data"),
        ("Microsoft Edge", @"Microsoft\Edge\User Data"),
        ("Brave", @"BraveSoftware\Brave-Browser\User Data"),
        ("Vivaldi", @"Vivaldi\User Data"),
    ];

    /// Permissions worth naming, each with what it lets an extension do.
    private static readonly Dictionary<string, string> Sensitive =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["history"] = "see your browsing history",
            ["cookies"] = "read your sign-in cookies",
            ["webRequest"] = "watch every page you load",
            ["tabs"] = "see which sites you have open",
            ["clipboardRead"] = "read what you copy",
            ["downloads"] = "manage your downloads",
            ["proxy"] = "send your browsing through another server",
            ["debugger"] = "take full control of pages",
            ["management"] = "turn other extensions on and off",
            ["nativeMessaging"] = "talk to programs on this computer",
            ["privacy"] = "change your privacy settings",
            ["browsingData"] = "delete your browsing data",
        };

    /// The abilities that mark an extension as high risk.
    public static readonly string[] HighRiskAbilities =
    [
        "send your browsing through another server",
        "take full control of pages",
    ];

    /// "all sites", spelled any way these browsers spell it.
    internal static bool IsAllSites(string pattern)
        => AllSitesPattern.IsMatch(pattern.Trim());

    private static readonly Regex AllSitesPattern = new(
        @"^(<all_urls>|(\*|https?)://\*/.*)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// Profile folders that never hold extensions. Chrome keeps a Preferences
    /// file inside these, so without this they would be listed as profiles.
    private static readonly HashSet<string> InternalProfiles =
        new(StringComparer.OrdinalIgnoreCase) { "System Profile", "Guest Profile" };

    /// The browsers' JSON files may carry trailing commas and comments, which
    /// the strict reader would reject.
    private static readonly JsonDocumentOptions Lenient =
        new() { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };

    /// The name of the store each browser installs its extensions from.
    public static string StoreName(string browser) => browser switch
    {
        "Microsoft Edge" => "the Edge Add-ons store",
        "Firefox" => "Firefox Add-ons",
        _ => "the Chrome Web Store",
    };

    /// Every profile of a Chromium browser, named the way its settings menu names
    /// it rather than by its folder.
    /// return: each profile's folder and its display name with the account it signs in under.
    public static IEnumerable<(string Folder, string Name)> ChromiumProfiles(string userData)
    {
        if (!Directory.Exists(userData))
        { yield break; }

        List<string> folders;
        // The folder list is built in full here because an iterator cannot yield inside a try that
        // has a catch; a folder that cannot be listed ends the enumeration with no profiles.
        try { folders = [.. Directory.EnumerateDirectories(userData)]; }
        catch { yield break; }

        // Local State is read once for all profiles and may be null, in which case names come only
        // from each Preferences file.
        using var localState = ReadJson(Path.Combine(userData, "Local State"));
        foreach (var folder in folders)
        {
            if (!File.Exists(Path.Combine(folder, "Preferences")))
            { continue; }
            // The folder name, such as "Default" or "Profile 1", is also the key into Local
            // State's info_cache.
            var name = Path.GetFileName(folder);
            if (InternalProfiles.Contains(name))
            { continue; }

            using var preferences = ReadJson(Path.Combine(folder, "Preferences"));
            var (person, email) = ProfileIdentity(localState?.RootElement, preferences?.RootElement, name);
            yield return (folder, ProfileLabel(name, person, email));
        }
    }

    /// The profile cache in Local State first, then the profile's own Preferences;
    /// the first account in <c>account_info</c> only stands in for a missing e-mail.
    internal static (string? Name, string? Email) ProfileIdentity(
        JsonElement? localState, JsonElement? preferences, string folderName)
    {
        string? name = null;
        string? email = null;

        // info_cache is keyed by the profile's folder name; a missing or non-object entry leaves
        // both name and e-mail unset.
        if (localState is { } ls &&
            TryGet(ls, out var cache, "profile", "info_cache", folderName) &&
            cache.ValueKind == JsonValueKind.Object)
        {
            name = Text(cache, "name");
            email = Text(cache, "user_name");
        }
        if (preferences is { } pr)
        {
            if (string.IsNullOrWhiteSpace(name) &&
                TryGet(pr, out var profile, "profile", "name") &&
                profile.ValueKind == JsonValueKind.String)
            { name = profile.GetString(); }

            if (string.IsNullOrWhiteSpace(email) &&
                pr.TryGetProperty("account_info", out var accounts) &&
                accounts.ValueKind == JsonValueKind.Array)
            {
                // The first account with a non-blank e-mail is taken, so an empty first entry does
                // not hide a later one.
                email = accounts.EnumerateArray()
                    .Select(a => Text(a, "email"))
                    .FirstOrDefault(e => !string.IsNullOrWhiteSpace(e));
            }
        }
        // Blank values become null and the rest are trimmed, so ProfileLabel only ever sees real
        // text or null.
        return (string.IsNullOrWhiteSpace(name) ? null : name.Trim(),
                string.IsNullOrWhiteSpace(email) ? null : email.Trim());
    }

    internal static string ProfileLabel(string folderName, string? name, string? email)
    {
        var shown = string.IsNullOrWhiteSpace(name) ? folderName : name.Trim();
        if (!string.IsNullOrWhiteSpace(email))
        {
            // A name that already is the e-mail is not repeated: "Work" with an e-mail gives "Work
            // (e-mail)", while a name equal to the e-mail shows just once.
            return shown.Equals(email.Trim(), StringComparison.OrdinalIgnoreCase)
                ? shown
                : $"{shown} ({email.Trim()})";
        }
        // With no e-mail, the folder is added only when it differs, so "Person 1" in "Profile 1"
        // gives "Person 1 (Profile 1)" and an unnamed "Default" stays "Default".
        return shown.Equals(folderName, StringComparison.OrdinalIgnoreCase)
            ? shown
            : $"{shown} ({folderName})";
    }

    /// Chromium keeps the extension list in Secure Preferences and a copy in
    /// Preferences. Secure Preferences is read first, and Preferences only adds
    /// the extensions it did not list.
    /// returns: the profile's extensions, enabled and disabled both.
    public static List<BrowserExtension> ReadChromium(
        string browser, string profileFolder, string profileName)
    {
        var found = new List<BrowserExtension>();

        // The order matters: swapping these two would let the copy in Preferences win over Secure
        // Preferences for every id both list.
        foreach (var file in new[] { "Secure Preferences", "Preferences" })
        {
            using var doc = ReadJson(Path.Combine(profileFolder, file));
            if (doc?.RootElement is not { ValueKind: JsonValueKind.Object } root
                || !TryGet(root, out var settings, "extensions", "settings")
                || settings.ValueKind != JsonValueKind.Object)
            { continue; }

            foreach (var entry in settings.EnumerateObject())
            {
                // Secure Preferences is read first, so when both files list an id, its entry is
                // the one kept and the copy in Preferences is skipped.
                if (found.Any(r => r.Id == entry.Name))
                { continue; }
                try
                {
                    var ext = ReadChromiumEntry(browser, profileName, profileFolder, entry.Name, entry.Value);
                    if (ext is not null)
                    { found.Add(ext); }
                }
                catch (Exception ex) when (ex is InvalidOperationException or FormatException
                    or IOException or UnauthorizedAccessException or ArgumentException)
                {
                    /// a manifest that will not parse drops that one extension, not the browser's
                }
            }
        }
        return found;
    }

    private static BrowserExtension? ReadChromiumEntry(
        string browser, string profile, string profileFolder, string id, JsonElement settings)
    {
        if (settings.ValueKind != JsonValueKind.Object)
        { return null; }

        /// locations 5 and 10 are not reported
        var location = Int(settings, "location") ?? 0;
        // These locations return null, so they are left out of the list altogether rather than
        // reported as disabled.
        if (location is 5 or 10)
        { return null; }

        var manifestPath = ManifestPath(profileFolder, id, Text(settings, "path"));
        if (manifestPath is null)
        { return null; }

        using var doc = ReadJson(manifestPath);
        if (doc?.RootElement is not { ValueKind: JsonValueKind.Object } manifest)
        { return null; }

        /// manifest names like __MSG_appName__ resolve into the extension's own locale files
        var folder = Path.GetDirectoryName(manifestPath)!;
        var name = ResolveName(manifest, folder) ?? id;

        var permissions = Strings(manifest, "permissions")
            .Concat(Strings(manifest, "host_permissions"))
            .ToList();

        /// the match patterns of the content scripts count towards all-sites access too
        var scriptMatches = new List<string>();
        if (manifest.TryGetProperty("content_scripts", out var scripts) &&
            scripts.ValueKind == JsonValueKind.Array)
        {
            foreach (var s in scripts.EnumerateArray())
            { scriptMatches.AddRange(Strings(s, "matches")); }
        }

        var updateUrl = manifest.TryGetProperty("update_url", out var url)
            && url.ValueKind == JsonValueKind.String ? url.GetString() : null;

        /// set in the profile's settings for an extension installed from the web store
        var fromWebStore = settings.TryGetProperty("from_webstore", out var flag)
            && flag.ValueKind == JsonValueKind.True;

        return new BrowserExtension(
            Browser: browser,
            Profile: profile,
            Id: id,
            Name: name,
            Enabled: IsEnabled(settings),
            Source: ChromiumSource(location, updateUrl, fromWebStore),
            AllSites: permissions.Concat(scriptMatches).Any(IsAllSites),
            Abilities: AbilitiesFrom(permissions));
    }

    /// A rooted path points at a manifest outside the profile folder; otherwise
    /// the newest version folder under the profile's Extensions folder is used.
    private static string? ManifestPath(string profileFolder, string id, string? path)
    {
        if (!string.IsNullOrWhiteSpace(path))
        {
            // A relative path is taken under the profile's Extensions folder, where Chromium keeps
            // "id\version" folders.
            var explicitPath = Path.Combine(
                Path.IsPathRooted(path) ? path : Path.Combine(profileFolder, "Extensions", path),
                "manifest.json");
            if (File.Exists(explicitPath))
            { return explicitPath; }
        }

        var root = Path.Combine(profileFolder, "Extensions", id);
        if (!Directory.Exists(root))
        { return null; }

        try
        {
            // Version folders are compared as versions, so "10.0_0" sorts above "9.5_0"; folders
            // that do not parse count as 0.0 and sort last.
            var latest = Directory.EnumerateDirectories(root)
                .OrderByDescending(d => VersionOf(Path.GetFileName(d)))
                .FirstOrDefault();
            // The newest folder may hold no manifest; ReadJson then returns null and the extension
            // is not reported.
            return latest is null ? null : Path.Combine(latest, "manifest.json");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return null; }
    }

    /// "4.17.0_0" reads as a version; "_locales" and "Temp" read as nothing at all.
    internal static Version VersionOf(string folderName)
        => Version.TryParse(folderName.Split('_')[0], out var v) ? v : new Version(0, 0);

    /// Where Chromium recorded each extension coming from, judged from its install
    /// location, its update URL and the web store flag.
    internal static ExtensionSource ChromiumSource(int location, string? updateUrl, bool fromWebStore = false) =>
        location switch
        {
            /// 1 counts as the store unless an update URL points somewhere else
            1 => fromWebStore || updateUrl == null || IsStoreUpdateUrl(updateUrl)
                ? ExtensionSource.Store : ExtensionSource.Uncertain,
            /// 2, 3 and 6 need the web store flag or a store update URL
            2 or 3 or 6 => fromWebStore || IsStoreUpdateUrl(updateUrl)
                ? ExtensionSource.Store : ExtensionSource.Uncertain,
            /// 7 and 9 are installed by the organisation
            7 or 9 => ExtensionSource.Organization,
            /// 4 and 8 were loaded by hand
            4 or 8 => ExtensionSource.LoadedByHand,
            _ => ExtensionSource.Unknown,
        };

    /// Only the update endpoints of the Chrome Web Store and the Edge Add-ons
    /// store count as a store install.
    internal static bool IsStoreUpdateUrl(string? url)
        => url is not null && (
            url.StartsWith("https://clients2.google.com/service/update2/crx", StringComparison.OrdinalIgnoreCase) ||
            url.StartsWith("https://edge.microsoft.com/extensionwebstorebase/", StringComparison.OrdinalIgnoreCase));

    /// Any <c>disable_reasons</c> wins over <c>state</c>, which can still read
    /// enabled while the extension is disabled.
    private static bool IsEnabled(JsonElement settings)
    {
        if (settings.TryGetProperty("disable_reasons", out var reasons))
        {
            // A non-zero bit mask or a non-empty array of reasons both mean disabled; zero or an
            // empty array leave the decision to state.
            if (reasons.ValueKind == JsonValueKind.Number && reasons.TryGetInt64(out var mask) && mask != 0)
            { return false; }
            if (reasons.ValueKind == JsonValueKind.Array && reasons.GetArrayLength() > 0)
            { return false; }
        }
        var state = Int(settings, "state");
        // A missing state counts as enabled; any number other than 1 counts as disabled.
        return state is null or 1;
    }

    /// manifest strings look like __MSG_appName__ and point at a message key
    internal static string? ResolveName(JsonElement manifest, string folder)
    {
        var raw = Text(manifest, "name");
        if (raw is null || !raw.StartsWith("__MSG_", StringComparison.Ordinal) || !raw.EndsWith("__", StringComparison.Ordinal))
        { return raw; }

        // Strips the "__MSG_" prefix and "__" suffix, so "__MSG_appName__" gives the key
        // "appName".
        var key = raw[6..^2];
        var locale = manifest.TryGetProperty("default_locale", out var d) && d.ValueKind == JsonValueKind.String
            ? d.GetString() : "en";

        // Only the default locale is tried, or "en" when the manifest names none; a missing file
        // yields null and the caller falls back to the id.
        using var messages = ReadJson(Path.Combine(folder, "_locales", locale ?? "en", "messages.json"));
        if (messages?.RootElement is not { ValueKind: JsonValueKind.Object } table)
        { return null; }

        foreach (var entry in table.EnumerateObject())
        {
            // Message keys are matched case-insensitively, so "appName" in the manifest finds
            // "APPNAME" in messages.json.
            if (entry.Name.Equals(key, StringComparison.OrdinalIgnoreCase) &&
                entry.Value.ValueKind == JsonValueKind.Object &&
                entry.Value.TryGetProperty("message", out var text) &&
                text.ValueKind == JsonValueKind.String)
            { return text.GetString(); }
        }
        return null;
    }

    /// Sites the profile allowed to show notifications.
    public static List<string> ChromiumNotificationSites(string profileFolder)
    {
        using var doc = ReadJson(Path.Combine(profileFolder, "Preferences"));
        // A Preferences file that is missing or unreadable gives an empty list, not an error.
        return doc is null ? [] : NotificationSitesFrom(doc.RootElement);
    }

    internal static List<string> NotificationSitesFrom(JsonElement preferences)
    {
        /// only rules with setting 1 are counted as granted
        var sites = new List<string>();
        if (!TryGet(preferences, out var exceptions, "profile", "content_settings", "exceptions", "notifications")
            || exceptions.ValueKind != JsonValueKind.Object)
        { return sites; }

        foreach (var entry in exceptions.EnumerateObject())
        {
            // A rule with no setting, or one that is not a 32-bit number, is skipped as well as
            // any setting other than 1.
            if (Int(entry.Value, "setting") != 1)
            { continue; }
            sites.Add(SiteName(entry.Name));
        }
        // Two patterns for the same host, such as "[*.]example.com" and an https origin of it,
        // collapse into one site regardless of case.
        return [.. sites.Distinct(StringComparer.OrdinalIgnoreCase)];
    }

    /// "[*.]example.com" is as much a site as "https://example.com,https://example.com:443"
    internal static string SiteName(string pattern)
    {
        var first = pattern.Split(',')[0];
        return Uri.TryCreate(first, UriKind.Absolute, out var uri) ? uri.Host : first;
    }

    /// The Firefox profiles that <c>profiles.ini</c> lists and that exist on disk.
    public static IEnumerable<(string Folder, string Name)> FirefoxProfiles(string roamingAppData)
    {
        var root = Path.Combine(roamingAppData, "Mozilla", "Firefox");
        var ini = Path.Combine(root, "profiles.ini");
        if (!File.Exists(ini))
        { yield break; }

        string[] lines;
        try { lines = File.ReadAllLines(ini); }
        catch { yield break; }

        string? name = null, path = null;
        var relative = true;

        IEnumerable<(string Folder, string Name)> Emit()
        {
            if (path is not null)
            {
                // profiles.ini writes relative paths with forward slashes, for example
                // "Profiles/abc.default" becomes Profiles\abc.default under the Firefox folder.
                var resolved = relative ? Path.Combine(root, path.Replace('/', '\\')) : path;
                if (Directory.Exists(resolved))
                { yield return (resolved, name ?? Path.GetFileName(resolved)); }
            }
            // Each section starts clean, so a Name or Path from one profile never leaks into the
            // next.
            name = path = null;
            relative = true;
        }

        // The appended "[end]" acts as one more section header, so the last section of the file is
        // emitted too; without it the final profile would be lost.
        foreach (var raw in lines.Append("[end]"))
        {
            var line = raw.Trim();
            if (line.StartsWith('['))
            {
                // Emit is lazy, and its reset of name, path and relative only runs once it is
                // enumerated, so it is always enumerated to the end here before the next section's
                // keys are read.
                foreach (var p in Emit()) { yield return p; }
                continue;
            }
            var eq = line.IndexOf('=');
            // Lines with no '=' or an empty key, such as blank lines, are skipped; eq is 0 when
            // the line starts with '='.
            if (eq <= 0)
            { continue; }
            var key = line[..eq];
            var value = line[(eq + 1)..];

            if (key.Equals("Name", StringComparison.OrdinalIgnoreCase)) { name = value; }
            else if (key.Equals("Path", StringComparison.OrdinalIgnoreCase)) { path = value; }
            else if (key.Equals("IsRelative", StringComparison.OrdinalIgnoreCase)) { relative = value != "0"; }
        }
    }

    /// Firefox writes one <c>extensions.json</c> listing every add-on of the profile.
    public static List<BrowserExtension> ReadFirefox(string profileFolder, string profileName)
    {
        using var doc = ReadJson(Path.Combine(profileFolder, "extensions.json"));
        // A missing or unreadable extensions.json gives an empty list for the profile.
        return doc is null ? [] : FirefoxFrom(doc.RootElement, profileName);
    }

    internal static List<BrowserExtension> FirefoxFrom(JsonElement root, string profileName)
    {
        var found = new List<BrowserExtension>();
        if (!root.TryGetProperty("addons", out var addons) || addons.ValueKind != JsonValueKind.Array)
        { return found; }

        foreach (var addon in addons.EnumerateArray())
        {
            // Entries whose type is not "extension", and non-object entries, are skipped.
            if (addon.ValueKind != JsonValueKind.Object || Text(addon, "type") != "extension")
            { continue; }

            /// built-in and system add-ons are not reported
            var location = Text(addon, "location") ?? "";
            if (location is "app-builtin" or "app-system-defaults" or "app-system-addons")
            { continue; }

            var id = Text(addon, "id") ?? "unknown";
            // The name comes from defaultLocale; when absent, the id is shown instead.
            var name = addon.TryGetProperty("defaultLocale", out var locale)
                ? Text(locale, "name") : null;

            var permissions = new List<string>();
            // Only the permissions and origins the user granted are counted here, not the
            // manifest's full request.
            if (addon.TryGetProperty("userPermissions", out var user))
            {
                permissions.AddRange(Strings(user, "permissions"));
                permissions.AddRange(Strings(user, "origins"));
            }

            var source = FirefoxSource(
                location,
                addon.TryGetProperty("installTelemetryInfo", out var install) ? install : default);

            /// a store install whose signedState is zero or below is taken as
            /// loaded by hand
            if (source == ExtensionSource.Store &&
                Int(addon, "signedState") is { } signed && signed <= 0)
            { source = ExtensionSource.LoadedByHand; }

            /// absent and true both mean a running extension; only an explicit
            /// false is a disabled one
            var active = !addon.TryGetProperty("active", out var on) || on.ValueKind != JsonValueKind.False;
            found.Add(new BrowserExtension(
                Browser: "Firefox",
                Profile: profileName,
                Id: id,
                Name: name ?? id,
                Enabled: active,
                Source: source,
                AllSites: permissions.Any(IsAllSites),
                Abilities: AbilitiesFrom(permissions)));
        }
        return found;
    }

    /// Where Firefox recorded each add-on coming from.
    internal static ExtensionSource FirefoxSource(string location, JsonElement install) => location switch
    {
        /// a temporary add-on was loaded by hand
        "app-temporary" => ExtensionSource.LoadedByHand,
        "app-system-user" or "winreg-app-user"
            or "app-system-share" or "app-global" or "winreg-app-global" => ExtensionSource.OtherProgram,
        /// in the profile, the recorded install method and source decide: a
        /// sideload, or a file-url or unknown source with a method recorded, is
        /// another program's; everything else counts as the store
        "app-profile" =>
            Text(install, "method") == "sideload" ? ExtensionSource.OtherProgram :
            (Text(install, "source") is "file-url" or "unknown") && Text(install, "method") is not null
                ? ExtensionSource.OtherProgram
                : ExtensionSource.Store,
        _ => ExtensionSource.Unknown,
    };

    /// What the named permissions let an extension do, each ability once.
    internal static IReadOnlyList<string> AbilitiesFrom(IEnumerable<string> permissions)
        => permissions
            .Select(p => Sensitive.TryGetValue(p, out var words) ? words : null)
            .Where(w => w is not null)
            .Select(w => w!)
            .Distinct()
            .ToList();

    private static IEnumerable<string> Strings(JsonElement element, string property)
    {
        // Missing properties, non-arrays and non-string items yield nothing rather than throwing.
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(property, out var list))
        { yield break; }
        if (list.ValueKind != JsonValueKind.Array)
        { yield break; }
        foreach (var item in list.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String)
            {
                var text = item.GetString();
                if (text is not null) { yield return text; }
            }
        }
    }

    private static string? Text(JsonElement element, string property) =>
        element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(property, out var value)
            && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;

    /// <summary>
    /// A number that is fractional or outside the 32-bit range reads as null, the same as a missing
    /// one.
    /// </summary>
    private static int? Int(JsonElement element, string property) =>
        element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(property, out var value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt32(out var number)
                ? number
                : null;

    private static bool TryGet(JsonElement root, out JsonElement value, params string[] path)
    {
        // An empty path returns true with the root itself as the value.
        value = root;
        foreach (var key in path)
        {
            // TryGetProperty throws on a non-object, so the kind is checked first and any
            // non-object step ends the walk with false.
            if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(key, out value))
            { return false; }
        }
        return true;
    }

    /// The browsers rewrite these files while running, so they are opened with
    /// full sharing and treated as absent if they cannot be read.
    internal static JsonDocument? ReadJson(string path)
    {
        try
        {
            if (!File.Exists(path))
            { return null; }
            // Full read, write and delete sharing lets the file be opened while a running browser
            // holds it open for writing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            // The lenient options accept trailing commas and comments; any parse or access failure
            // returns null, so callers treat the file as absent.
            return JsonDocument.Parse(stream, Lenient);
        }
        catch
        {
            return null;
        }
    }
}
