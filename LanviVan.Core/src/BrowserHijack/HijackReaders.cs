/*
 * Collects the settings that can point a machine's browsers at a website: registry and
 * policies.json policies, Chromium and Firefox profile start pages, user and WinHTTP proxy,
 * adapter DNS servers, the hosts file and its folder redirect, browser shortcuts, and startup
 * entries and scheduled tasks. Each public reader returns BrowserHijackModule records. Per-user
 * parts go through UserContext with the InteractiveUser, so that account's hive and folders are
 * read rather than those of the process. Readers given a warnings list add a message and carry on
 * when a place cannot be read. ReadShortcuts uses RepairableRoots and IsRepairablePlace to mark
 * which shortcuts are writable. ReadStartup resolves commands through DeepStartup before asking
 * BrowserLaunch which browser they start.
 */
using System.Globalization;
using System.Runtime.Versioning;
using System.Text.Json;
using LanviVan.Core.Abstractions;
using LanviVan.Core.Modules;
using LanviVan.Core.Platform;
using LanviVan.Core.Safety;
using Microsoft.Win32;

namespace LanviVan.Core.BrowserHijack;

/// <summary>
/// Reads the several places a machine can be pointed at a website: browser policies, profile
/// settings, proxy, DNS, the hosts file, shortcuts and programs started at sign-in. What belongs
/// to a user is read from the signed-in user's own hive and folders.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class HijackReaders
{
    /// <summary>
    /// The default hosts folder with %SystemRoot% left unexpanded, in the same form ReadHosts reads
    /// DataBasePath.
    /// </summary>
    internal const string DefaultDataBasePath = @"%SystemRoot%\System32\drivers\etc";

    // The policy places, read under HKEY_LOCAL_MACHINE and under the signed-in user's hive.
    internal static readonly (string Browser, string Key, bool Firefox)[] PolicyPlaces =
    [
        ("Google Chrome", @"SOFTWARE\Policies\Google\Chrome", false),
        ("Microsoft Edge", @"SOFTWARE\Policies\Microsoft\Edge", false),
        ("Brave", @"SOFTWARE\Policies\BraveSoftware\Brave", false),
        ("Firefox", @"SOFTWARE\Policies\Mozilla\Firefox", true),
    ];

    // Where Firefox keeps policies.json: the distribution folder inside its program folder. Both
    // program folders are looked in, for 32-bit and 64-bit installations.
    private static IEnumerable<string> FirefoxPolicyFiles()
    {
        // Distinct stops a folder that both entries resolve to from yielding the same file twice.
        foreach (string root in new[]
                 {
                     Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
                 }.Select(Environment.GetFolderPath).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // GetFolderPath gives an empty string when the folder is not available on this system.
            if (string.IsNullOrWhiteSpace(root))
            {
                continue;
            }

            string path = Path.Combine(root, "Mozilla Firefox", "distribution", "policies.json");
            if (File.Exists(path))
            {
                yield return path;
            }
        }
    }

    /// <summary>
    /// Every policy the browsers would read: at the level kept for everyone on this computer,
    /// and, when there is a usable signed-in user, at the level of that user's own account, as
    /// well as Firefox's policies.json files.
    /// </summary>
    public static IReadOnlyList<BrowserHijackModule.PolicyReading> ReadPolicies(
        InteractiveUser user, List<string> warnings)
    {
        var readings = new List<BrowserHijackModule.PolicyReading>();

        foreach (var (browser, key, firefox) in PolicyPlaces)
        {
            try
            {
                // The 64-bit view makes a 32-bit process see the native policy keys instead of the
                // redirected ones. OpenSubKey returns null for an absent key, and AddReadings then
                // adds nothing.
                using (RegistryKey? machine = RegistryKey.OpenBaseKey(
                           RegistryHive.LocalMachine, RegistryView.Registry64)
                           .OpenSubKey(key))
                {
                    AddReadings(readings, browser, "for everyone on this computer",
                        @"HKLM\" + key, machine, firefox);
                }

                // The machine level and the user level share one try, so an error at the machine
                // level also skips that browser's user level. An error for one browser does not
                // stop the others.
                if (user.IsUsable)
                {
                    using RegistryKey? own = UserContext.OpenSubKey(user, key, RegistryView.Default);
                    AddReadings(readings, browser, "for " + user.AccountName,
                        user.RegistryPrefix + @"\" + key, own, firefox);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                           or System.Security.SecurityException)
            {
                warnings.Add("Could not read " + browser + "'s policies.");
            }
        }

        foreach (string file in FirefoxPolicyFiles())
        {
            try
            {
                using JsonDocument? document = BrowserExtensions.ReadJson(file);
                // A missing or unparsable file (null), a root that is not an object, and a root
                // with no "policies" property are all skipped without a warning.
                if (document is not { RootElement.ValueKind: JsonValueKind.Object } root ||
                    !root.RootElement.TryGetProperty("policies", out JsonElement policies))
                {
                    continue;
                }

                PolicyTree tree = PolicyTree.FromJson(policies);
                if (!tree.IsEmpty)
                {
                    // The program-folder file applies to every account, so it is recorded at
                    // machine level.
                    readings.Add(new BrowserHijackModule.PolicyReading(
                        "Firefox", "in its program folder", file, Machine: true, Firefox: true, tree));
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                warnings.Add("Could not read Firefox's policies.json.");
            }
        }

        return readings;
    }

    /// <summary>
    /// For Chromium-family browsers this adds up to two readings. One holds the key's own tree with
    /// its Recommended subtree left out, and the other holds Recommended on its own. For example,
    /// Chrome with HomepageLocation and Recommended\RestoreOnStartup gives one ordinary reading and
    /// one recommendation. Firefox has no such split, so its whole tree is one reading. Empty trees
    /// are dropped.
    /// </summary>
    private static void AddReadings(List<BrowserHijackModule.PolicyReading> list, string browser,
        string place, string path, RegistryKey? key, bool firefox)
    {
        if (key is null)
        {
            return;
        }

        PolicyTree ordinary = ReadTree(key, firefox ? null : "Recommended");
        // True only for the machine-level reading, whose path ReadPolicies builds with the HKLM\
        // prefix.
        bool machine = path.StartsWith(@"HKLM\", StringComparison.OrdinalIgnoreCase);
        if (!ordinary.IsEmpty)
        {
            list.Add(new BrowserHijackModule.PolicyReading(browser, place, path, machine, firefox, ordinary));
        }

        if (firefox)
        {
            return;
        }

        using RegistryKey? recommended = key.OpenSubKey("Recommended");
        if (recommended is null)
        {
            return;
        }

        PolicyTree recommendations = ReadTree(recommended, null);
        if (!recommendations.IsEmpty)
        {
            list.Add(new BrowserHijackModule.PolicyReading(browser, place + " (as a recommendation)",
                path + @"\Recommended", machine, false, recommendations));
        }
    }

    /// <summary>
    /// Every name kept under a key and under the keys beneath it, down to a fixed depth, since
    /// some policies are kept in subkeys rather than as values of the key itself.
    /// </summary>
    internal static PolicyTree ReadTree(RegistryKey key, string? skip)
    {
        PolicyTree tree = new();

        void Walk(RegistryKey k, string prefix, int depth)
        {
            foreach (string name in k.GetValueNames())
            {
                // The unnamed default value of a key has an empty name and is not recorded.
                if (name.Length == 0)
                {
                    continue;
                }

                // DoNotExpandEnvironmentNames, so a value is read as it was written.
                string? text = k.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) switch
                {
                    string s => s,
                    string[] lines => string.Join("\n", lines),
                    int i => i.ToString(CultureInfo.InvariantCulture),
                    long l => l.ToString(CultureInfo.InvariantCulture),
                    _ => null,
                };
                // REG_BINARY and other types not handled above give null and are left out.
                // REG_MULTI_SZ arrives as string[] and is joined with newlines.
                if (text is not null)
                {
                    tree.Add(prefix + name, text);
                }
            }

            if (depth >= 5)
            {
                return;
            }

            foreach (string sub in k.GetSubKeyNames())
            {
                // Skipping applies only to the top level, so a deeper subkey called Recommended is
                // still walked.
                if (depth == 0 && skip is not null && string.Equals(sub, skip,
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (depth == 0)
                {
                    // Top-level subkey names are recorded on their own, so a subkey holding no
                    // values still shows in the tree.
                    tree.AddSubKey(sub);
                }

                using RegistryKey? child = k.OpenSubKey(sub);
                // OpenSubKey gives null if the subkey has gone since it was listed.
                if (child is not null)
                {
                    Walk(child, prefix + sub + @"\", depth + 1);
                }
            }
        }

        Walk(key, "", 0);
        return tree;
    }

    /// <summary>
    /// The profile of every Chromium browser installed for the signed-in user, and of every
    /// Firefox profile of theirs: what the browser is set to do when it is opened.
    /// </summary>
    public static IReadOnlyList<BrowserHijackModule.ProfileReading> ReadProfiles(
        InteractiveUser user, List<string> warnings, CancellationToken ct)
    {
        var readings = new List<BrowserHijackModule.ProfileReading>();
        // Either folder may be null when it cannot be found for this user. The browsers kept in
        // that folder are then skipped.
        string? local = UserContext.GetLocalAppData(user);
        string? roaming = UserContext.GetRoamingAppData(user);

        if (local is not null)
        {
            foreach (var (browser, path) in BrowserExtensions.ChromiumBrowsers)
            {
                foreach (var (profile, name) in BrowserExtensions.ChromiumProfiles(
                             Path.Combine(local, path)))
                {
                    ct.ThrowIfCancellationRequested();

                    using JsonDocument? preferences = BrowserExtensions.ReadJson(
                        Path.Combine(profile, "Preferences"));
                    using JsonDocument? secure = BrowserExtensions.ReadJson(
                        Path.Combine(profile, "Secure Preferences"));

                    // A profile needs only one of its two files. FromChromium gets null for the
                    // other one. If both are missing or unreadable, the profile gets a warning
                    // instead of a reading.
                    if (preferences is null && secure is null)
                    {
                        warnings.Add($"Could not read {browser} ({name}).");
                        continue;
                    }

                    // Chromium profiles have no user.js, so their override list is empty.
                    readings.Add(new BrowserHijackModule.ProfileReading(browser, name,
                        StartPages.FromChromium(preferences?.RootElement, secure?.RootElement),
                        Array.Empty<string>()));
                }
            }
        }

        if (roaming is not null)
        {
            foreach (var (profile, name) in BrowserExtensions.FirefoxProfiles(roaming))
            {
                ct.ThrowIfCancellationRequested();

                // user.js is applied after prefs.js and wins over it.
                IReadOnlyDictionary<string, string> prefs = StartPages.FirefoxPrefs(
                    ReadShared(Path.Combine(profile, "prefs.js")));
                IReadOnlyDictionary<string, string> overrides = StartPages.FirefoxPrefs(
                    ReadShared(Path.Combine(profile, "user.js")));
                // Copies prefs.js and then overlays user.js with the same ordinal keys. If
                // prefs.js sets browser.startup.homepage to A and user.js sets it to B, settings
                // holds B.
                Dictionary<string, string> settings = prefs.ToDictionary(
                    kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
                foreach (KeyValuePair<string, string> kv in overrides)
                {
                    settings[kv.Key] = kv.Value;
                }

                // UserJsOverrides gets only the user.js settings, so those can be reported apart
                // from the merged result.
                readings.Add(new BrowserHijackModule.ProfileReading("Firefox", name,
                    StartPages.FromFirefox(settings), StartPages.UserJsOverrides(overrides)));
            }
        }

        return readings;
    }

    /// <summary>
    /// A file another program may have open, read all the same: Firefox holds prefs.js open for
    /// as long as it is running.
    /// </summary>
    private static string? ReadShared(string path)
    {
        // A missing file, one that disappears after the existence check, and one that cannot be
        // opened all give null.
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            using FileStream stream = new(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using StreamReader reader = new(stream);
            // Sharing ReadWrite and Delete lets the open succeed while another process holds the
            // file open for writing or deletion.
            return reader.ReadToEnd();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// The signed-in user's proxy settings, the flags of their default connection settings, and
    /// the machine's WinHTTP proxy.
    /// </summary>
    public static BrowserHijackModule.ProxyReading ReadProxy(ModuleContext context, InteractiveUser user)
    {
        // Any read failure leaves the flags null. The proxy readings that follow are still taken.
        int? flags = null;
        try
        {
            using RegistryKey? key = UserContext.OpenSubKey(user,
                @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Connections",
                RegistryView.Default);
            // DefaultConnectionSettings is a binary value, and ConnectionSettings.Flags decodes
            // it.
            flags = ConnectionSettings.Flags(key?.GetValue("DefaultConnectionSettings") as byte[]);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or System.Security.SecurityException)
        {
        }

        return new BrowserHijackModule.ProxyReading(
            NetworkResetModule.ReadUserProxy(context), flags, NetworkResetModule.ReadWinHttpProxy());
    }

    /// <summary>The DNS servers of each physical adapter that is up.</summary>
    public static IReadOnlyList<BrowserHijackModule.DnsReading> ReadDns() =>
        NetworkResetModule.NetworkSystem.Real.ReadAdapters()
            .Where(a => a.IsUp && a.IsPhysical)
            .Select(a => new BrowserHijackModule.DnsReading(a.Name, a.DnsServers))
            .ToList();

    /// <summary>
    /// The hosts file as the disk holds it, its hash, and where the service is made to look for
    /// one when that is not the default folder.
    /// </summary>
    public static BrowserHijackModule.HostsReading ReadHosts()
    {
        // The default folder is System32\drivers\etc of the running system, taken from the System
        // special folder.
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
            "drivers", "etc");
        string path = Path.Combine(folder, "hosts");

        // The redirect stays null unless DataBasePath names a different folder. The value is
        // expanded only for the comparison, so %SystemRoot%\System32\drivers\etc matches the
        // default and is not reported. The unexpanded text is what gets kept.
        string? redirect = null;
        try
        {
            using RegistryKey? key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                    RegistryView.Registry64)
                .OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters");
            if (key?.GetValue("DataBasePath", null, RegistryValueOptions.DoNotExpandEnvironmentNames)
                is string text && !string.IsNullOrWhiteSpace(text) &&
                !SamePath(Environment.ExpandEnvironmentVariables(text), folder))
            {
                redirect = text;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or System.Security.SecurityException)
        {
        }

        try
        {
            if (!File.Exists(path))
            {
                // A missing hosts file reads as empty text with the hash of zero bytes, plus an
                // explanatory message.
                return new BrowserHijackModule.HostsReading(path, "",
                    BrowserHijackModule.HashOf(Array.Empty<byte>()),
                    "There is no hosts file, so there is nothing to change.", redirect);
            }

            using FileStream stream = new(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using MemoryStream copy = new();
            // The raw bytes are copied first, so the hash covers exactly what is on disk, before
            // DecodeHosts turns them into text.
            stream.CopyTo(copy);
            byte[] bytes = copy.ToArray();

            var (text, _, error) = BrowserHijackModule.DecodeHosts(bytes);
            return new BrowserHijackModule.HostsReading(path, text, BrowserHijackModule.HashOf(bytes),
                error, redirect);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // If reading fails, the text and hash are null and the exception message is reported.
            // The redirect found earlier is still returned.
            return new BrowserHijackModule.HostsReading(path, null, null, ex.Message, redirect);
        }
    }

    /// <summary>
    /// Trims surrounding spaces and a trailing separator, then compares case-insensitively. So
    /// "C:\Windows\System32\drivers\etc\" equals "c:\windows\system32\drivers\etc".
    /// </summary>
    private static bool SamePath(string a, string b) =>
        string.Equals(Path.TrimEndingDirectorySeparator(a.Trim()),
            Path.TrimEndingDirectorySeparator(b.Trim()), StringComparison.OrdinalIgnoreCase);

    /// <summary>The folders whose browser shortcuts may be repaired.</summary>
    internal static IReadOnlyList<string> RepairableRoots(InteractiveUser user)
    {
        // The user's Start menu programs and Quick Launch folders are added when their roaming
        // folder is known. The all-users Start menu programs folder is added whenever it resolves.
        List<string> roots = [];
        string? roaming = UserContext.GetRoamingAppData(user);
        if (roaming is not null)
        {
            roots.Add(Path.Combine(roaming, @"Microsoft\Windows\Start Menu\Programs"));
            roots.Add(Path.Combine(roaming, @"Microsoft\Internet Explorer\Quick Launch"));
        }

        string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
        if (!string.IsNullOrWhiteSpace(common))
        {
            roots.Add(common);
        }

        return roots;
    }

    /// <summary>
    /// May this shortcut be repaired? Only inside one of the given folders, and never inside a
    /// Startup folder beneath it: that is for running at sign-in.
    /// </summary>
    internal static bool IsRepairablePlace(string path, IReadOnlyList<string> roots)
    {
        if (!ShortcutResolver.IsShortcut(path))
        {
            return false;
        }

        string full;
        try
        {
            // GetFullPath resolves ".." segments, so a path cannot reach outside a root by
            // stepping up. A malformed path counts as not repairable.
            full = Path.GetFullPath(path);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }

        foreach (string root in roots)
        {
            // Appending a separator keeps a root such as ...\Programs from matching a sibling such
            // as ...\Programs2.
            string prefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) +
                            Path.DirectorySeparatorChar;
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The first root that contains the shortcut decides. Only a Startup folder directly
            // under that root is refused: Programs\Startup\a.lnk gives false, while
            // Programs\Tools\a.lnk gives true.
            string inside = full[prefix.Length..];
            return !inside.StartsWith("Startup" + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }

    /// <summary>The signed-in user's Desktop folder, from their own hive.</summary>
    private static string? DesktopFolder(InteractiveUser user)
    {
        if (user.IsProcessUser)
        {
            // The tool runs as this user, so its own Desktop is theirs.
            string direct = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            return string.IsNullOrWhiteSpace(direct) ? null : direct;
        }

        using RegistryKey? key = UserContext.OpenSubKey(user,
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders",
            RegistryView.Default);
        if (key?.GetValue("Desktop", null, RegistryValueOptions.DoNotExpandEnvironmentNames)
            is not string desktop || string.IsNullOrWhiteSpace(desktop) || user.ProfilePath is null)
        {
            return null;
        }

        string path = desktop.Replace("%USERPROFILE%", user.ProfilePath, StringComparison.OrdinalIgnoreCase);
        // For example, "%USERPROFILE%\Desktop" becomes the user's ProfilePath followed by
        // \Desktop.
        return path.Contains('%') ? null : path;
    }

    /// <summary>
    /// The shortcuts that open a browser, in the Start menu, the taskbar and on the desktops,
    /// with the arguments they pass.
    /// </summary>
    public static IReadOnlyList<BrowserHijackModule.ShortcutReading> ReadShortcuts(
        InteractiveUser user, List<string> warnings, CancellationToken ct)
    {
        List<BrowserHijackModule.ShortcutReading> readings = [];
        IReadOnlyList<string> repairable = RepairableRoots(user);

        // Each shortcut at most once.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        List<(string Path, bool Recurse, bool ReadOnly)> places = [];
        // Repairable roots are searched recursively and may be written. Both desktops are searched
        // only at their top level and are listed read-only.
        places.AddRange(repairable.Select(r => (r, true, false)));

        string? desktop = DesktopFolder(user);
        if (desktop is not null)
        {
            places.Add((desktop, false, true));
        }

        // A shortcut in a place everyone shares is only reported, not repaired: changing it
        // would change what every account sees.
        string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
        if (!string.IsNullOrWhiteSpace(common))
        {
            places.Add((common, false, true));
        }

        foreach (var (folder, recurse, readOnly) in places)
        {
            if (!Directory.Exists(folder))
            {
                continue;
            }

            IEnumerable<string> links;
            try
            {
                // Reparse points are skipped, so junctions cannot cause loops or escape the
                // folder. Each folder gives at most 3000 links. ToList runs the enumeration inside
                // the try, so its errors are caught here.
                links = Directory.EnumerateFiles(folder, "*.lnk", new EnumerationOptions
                {
                    RecurseSubdirectories = recurse,
                    MaxRecursionDepth = 6,
                    IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.ReparsePoint,
                }).Take(3000).ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                warnings.Add("Could not read the shortcuts in " + folder + ".");
                continue;
            }

            foreach (string link in links)
            {
                ct.ThrowIfCancellationRequested();
                // A link reachable from two places is reported only the first time, compared
                // case-insensitively.
                if (!seen.Add(link))
                {
                    continue;
                }

                // A link in a repairable root that fails IsRepairablePlace, such as one in a
                // Startup folder, is skipped entirely rather than reported read-only.
                bool writable = !readOnly && IsRepairablePlace(link, repairable);
                if (!readOnly && !writable)
                {
                    continue;
                }

                // The link's target decides. Links whose target is not a known browser are
                // dropped.
                string? browser = BrowserLaunch.BrowserFor(ShortcutResolver.Resolve(link).Path);
                if (browser is null)
                {
                    continue;
                }

                // Read-only places are the desktops. A path through Quick Launch is labelled
                // taskbar, and anything else is labelled Start menu.
                string place = readOnly ? "desktop"
                    : link.Contains(@"\Quick Launch\", StringComparison.OrdinalIgnoreCase) ? "taskbar"
                    : "Start menu";
                readings.Add(new BrowserHijackModule.ShortcutReading(link, place, browser,
                    ShortcutResolver.ReadArguments(link), writable));
            }
        }

        return readings;
    }

    /// <summary>
    /// The startup programs and scheduled tasks that open a browser, or a website through the
    /// default browser.
    /// </summary>
    public static IReadOnlyList<BrowserHijackModule.LaunchReading> ReadStartup(
        ModuleContext context, InteractiveUser user, List<string> warnings, CancellationToken ct)
    {
        List<BrowserHijackModule.LaunchReading> readings = [];
        // Supplies the search folders and Windows folder used to split a command line into a
        // program and its arguments.
        var paths = DeepStartup.AutorunPaths.ForThisComputer();

        string? argumentsOf(string? command)
        {
            if (command is null)
            {
                return null;
            }

            var parsed = DeepStartup.AutorunCommand.Resolve(command, DeepStartup.AutorunSources.FileExists,
                paths.SearchDirectories, paths.WindowsDirectory);
            return parsed.Arguments;
        }

        // A program that is itself a browser is recorded with the last flag false. Otherwise, a
        // program and arguments that open a website through the default browser are recorded with
        // the flag true. Anything else is ignored.
        void addBrowser(string name, string where, string? program, string? arguments)
        {
            string? browser = BrowserLaunch.BrowserFor(program);
            if (browser is not null)
            {
                readings.Add(new BrowserHijackModule.LaunchReading(name, where, browser, arguments, false));
            }
            else if (BrowserLaunch.OpensWebsiteIndirectly(program, arguments))
            {
                readings.Add(new BrowserHijackModule.LaunchReading(name, where,
                    "your default browser", arguments, true));
            }
        }

        try
        {
            foreach (StartupEntry entry in StartupManagerModule.ReadEntries(
                         context, user, warnings, ct))
            {
                // An entry backed by a shortcut takes its arguments from the .lnk file. Other
                // entries get them by parsing their command. Its location is the shortcut path, or
                // otherwise its description followed by the command.
                string? arguments = entry.ShortcutPath is not null
                    ? ShortcutResolver.ReadArguments(entry.ShortcutPath)
                    : argumentsOf(entry.Command);
                addBrowser(entry.Name, entry.ShortcutPath ?? entry.LocationDescription + ": " + entry.Command,
                    entry.ImagePath, arguments);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or System.Security.SecurityException)
        {
            // A failure here ends the startup entries, but readings already added are kept and
            // scheduled tasks are still read.
            warnings.Add("Could not read the startup programs.");
        }

        ct.ThrowIfCancellationRequested();
        var tasks = DeepStartup.AutorunSources.ReadScheduledTasks(context, paths, ct,
            DeepStartup.AutorunSources.IsWindowsTaskFolder);
        // Warnings from reading scheduled tasks are passed on to the caller's list.
        warnings.AddRange(tasks.Warnings);
        // Only scheduled tasks are kept, and of those only ones not flagged as Windows defaults
        // and not in a Windows task folder.
        foreach (DeepStartup.AutorunItem item in tasks.Items.Where(i =>
                     i.Area == DeepStartup.AutorunArea.ScheduledTask && !i.WindowsDefault &&
                     !DeepStartup.AutorunSources.IsWindowsTaskFolder(i.Location)))
        {
            // A task without a command has nothing to parse. Its program then comes only from
            // ImagePath and its arguments stay null.
            DeepStartup.ResolvedCommand? parsed = item.Command is null ? null
                : DeepStartup.AutorunCommand.Resolve(item.Command, DeepStartup.AutorunSources.FileExists,
                    paths.SearchDirectories, paths.WindowsDirectory);
            // Trailing backslashes are trimmed before one is added, so a task named Updater in the
            // root folder "\" reads as "Scheduled task \Updater".
            string location = "Scheduled task " + item.Location.TrimEnd('\\') + '\\' + item.Name;
            // ImagePath is preferred, and the path parsed from the command is used only when
            // ImagePath is null.
            addBrowser(item.Name, location, item.ImagePath ?? parsed?.Path, parsed?.Arguments);
        }

        return readings;
    }
}
