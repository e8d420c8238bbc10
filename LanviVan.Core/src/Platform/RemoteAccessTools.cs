using System.Diagnostics;
using System.Management;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using LanviVan.Core.Logging;
using LanviVan.Core.Safety;

namespace LanviVan.Core.Platform;

/// <summary>Finds remote-access tools on the machine or it's owner. Wrong usage by end-users - people tricked into letting scammers in - is the single most common way small businesses end up owned, and these tools are also how legitimate remote support gets done. So this module reports them rather than judging them, and tells managed apparatus apart from tools nobody asked for.</summary>
[SupportedOSPlatform("windows")]
public static class RemoteAccessTools
{
    /// <summary>Remote-control/RMM software found in the registry, as a process or as a service.</summary>
    static readonly Product[] Products =
    {
        new("AnyDesk",          Rx(@"^AnyDesk\b"),           ["AnyDesk"]),
        new("TeamViewer",       Rx(@"^TeamViewer\b"),        ["TeamViewer", "TeamViewer_Service", "tv_w32", "tv_x64"]),
        new("ScreenConnect",    Rx(@"^(ScreenConnect|ConnectWise Control)\b"), ["ScreenConnect.ClientService", "ScreenConnect.WindowsClient"]),
        new("Splashtop",        Rx(@"^Splashtop\b"),         ["SRService", "SRManager", "SRServer"]),
        new("LogMeIn",          Rx(@"^LogMeIn\b"),           ["LogMeIn", "LMIGuardianSvc"]),
        new("GoTo Resolve",     Rx(@"^GoTo (Resolve|Assist)\b"), []),
        new("RustDesk",         Rx(@"^RustDesk\b"),          ["rustdesk"]),
        new("UltraViewer",      Rx(@"^UltraViewer\b"),       ["UltraViewer_Desktop", "UltraViewer_Service"]),
        new("Supremo",          Rx(@"^Supremo\b"),           ["Supremo", "SupremoService"]),
        new("Zoho Assist",      Rx(@"^Zoho Assist\b"),       []),
        new("RemotePC",         Rx(@"^RemotePC\b"),          []),
        new("AnyViewer",        Rx(@"^AnyViewer\b"),         []),
        new("Chrome Remote Desktop", Rx(@"^Chrome Remote Desktop"), ["remoting_host"], SelfSetUp: true, Services: ["chromoting"]),
        new("Parsec",           Rx(@"^Parsec\b"),            ["parsecd"], SelfSetUp: true, PartOnly: Rx(@"^Parsec Virtual Display"), Services: ["Parsec"]),

        new("TightVNC",         Rx(@"^TightVNC\b"),          ["tvnserver"]),
        new("UltraVNC",         Rx(@"^UltraVNC\b"),          ["winvnc"]),
        new("RealVNC",          Rx(@"^(RealVNC|VNC Server)\b"), ["vncserver"]),
        new("Atera",            Rx(@"^AteraAgent\b"),        ["AteraAgent"], ManagedIt: true),
        new("NinjaOne",         Rx(@"^(NinjaRMMAgent|NinjaOne)\b"), ["NinjaRMMAgent"], ManagedIt: true),
        new("N-able",           Rx(@"^(Windows Agent|N-able|N-central)\b"), [], ManagedIt: true),
    };

    /// <summary>Browser extensions that give remote access, by extension id.</summary>
    public static readonly IReadOnlyDictionary<string, string> RemoteExtensions =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["inomeogfingihgjfjlpeplalcfajhgai"] = "Chrome Remote Desktop"
        };

    /// <summary>Everything remote-access found on the machine or its owner.</summary>
    public static List<RemoteAccessTool> Find(InteractiveUser user, ActionLogger? logger = null, string moduleId = "scam-shield") =>
        Match(InstalledPrograms(user), RunningProcessNames(), Services(logger, moduleId));

    /// <summary>The detection, over what the registry, the process table and the service database held. Display-name matched, so one product's several uninstall entries are one finding.</summary>
    internal static List<RemoteAccessTool> Match(
        IReadOnlyList<(string Name, DateTime? InstalledOn)> installed,
        IReadOnlyList<string> running,
        IReadOnlyList<(string Name, string Display, bool Running, bool AutoStart)> services)
    {
        // One finding per product at most, in the order of Products; a product with no uninstall
        // entry, process or service adds nothing.
        var found = new List<RemoteAccessTool>();
        foreach (var product in Products)
        {
            var inProduct = installed.Where(i => product.DisplayName.IsMatch(i.Name)).ToList();
            // Where several entries match, the first in registry order gives the name and install
            // day.
            var primary = inProduct.FirstOrDefault(i => !OnlyPart(i.Name));
            var partOnlyEntry = inProduct.FirstOrDefault(i => OnlyPart(i.Name));

            // Prefix match, so "TeamViewer" also covers "TeamViewer_Service"; a short name can
            // catch unrelated processes starting the same way.
            var processRunning = product.Processes.Any(p => running.Any(r => r.StartsWith(p, StringComparison.OrdinalIgnoreCase)));
            // A service counts by display name, by a process name used as service name, or by an
            // extra service name; a display name that only matches the part pattern does not
            // count.
            var service = services.FirstOrDefault(s =>
                (product.DisplayName.IsMatch(s.Display) && !OnlyPart(s.Display))
                    || product.Processes.Any(p => s.Name.Equals(p, StringComparison.OrdinalIgnoreCase))
                    || (product.Services ?? []).Any(n => s.Name.Equals(n, StringComparison.OrdinalIgnoreCase)));

            // A part-only uninstall entry alone never makes the product primary; it is reported
            // with OnlyPart set, so IsWarning skips it.
            bool primaryInstalled = primary.Name is not null || processRunning || service.Name is not null;
            if (primaryInstalled || partOnlyEntry.Name is not null)
            {
                // Process or service alone leaves primary as default, so the finding carries a
                // null name and a null install day, and LooksRisky is false for it.
                var source = primaryInstalled ? primary : partOnlyEntry;
                found.Add(new RemoteAccessTool(product.Name, source.Name, source.InstalledOn,
                    processRunning || service.Running, service.AutoStart, product.ManagedIt, product.SelfSetUp, !primaryInstalled));
            }

            // Products without a PartOnly pattern have no part entries, so every match is primary.
            bool OnlyPart(string name) => product.PartOnly?.IsMatch(name) ?? false;
        }
        return found;
    }

    /// <summary>Recently installed: somebody talked them into running something, and the window to clean it up is measured in days, not years.</summary>
    public static bool LooksRisky(RemoteAccessTool tool, DateTime now) =>
        tool.InstalledOn is { } day && (now - day).TotalDays <= 30 && (now - day).TotalDays >= -1;

    /// <summary>Remote access somebody did not ask for on this PC: not a self-set-up product, not just a part of one - and recent enough that something was let in.</summary>
    public static bool IsWarning(RemoteAccessTool tool, DateTime now) =>
        !tool.UsuallySelfSetUp && !tool.OnlyPart && LooksRisky(tool, now);

    /// <summary>Every installed program, from the machine's registry *and* from the owner's - per-user installs register relative to the user, and a scammer's AnyDesk is exactly one of those - with the day each was installed where the registry keeps that.</summary>
    static List<(string Name, DateTime? InstalledOn)> InstalledPrograms(InteractiveUser user)
    {
        var list = new List<(string, DateTime?)>();
        // Both views are read because 32-bit installers register under a separate view on 64-bit
        // Windows; the same program can then appear twice, which Match tolerates because it keeps
        // one finding per product.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var uninstall = hklm.OpenSubKey(Uninstall);
                Collect(uninstall, list);
            }
            catch { /* absent on one view */ }
        }
        try
        {
            // The owner's hive rather than the current process's, since this may run as another
            // account than the person at the desk.
            using var hkcu = UserContext.OpenSubKey(user, Uninstall, RegistryView.Default, writable: false);
            Collect(hkcu, list);
        }
        catch { /* absent on some machines */ }
        return list;
    }

    /// <summary>Installed programs from one uninstall key, with the day each was put on - registry gives a string date, or nothing.</summary>
    static void Collect(RegistryKey? root, List<(string, DateTime?)> list)
    {
        if (root is null) return;
        foreach (var name in root.GetSubKeyNames())
        {
            try
            {
                using var key = root.OpenSubKey(name);
                // Entries without a display name are skipped; they are components, not programs a
                // user sees.
                if (key?.GetValue("DisplayName") is not string display || string.IsNullOrWhiteSpace(display)) continue;
                list.Add((display, ParseInstallDate(key.GetValue("InstallDate") as string)));
            }
            catch { /* one bad entry is not the whole list */ }
        }
    }

    /// <summary>InstallDate as it is in the registry - yyyymmdd - or null, which is not "never installed" but "unknown".</summary>
    internal static DateTime? ParseInstallDate(string? raw) =>
        raw is not null && DateTime.TryParseExact(raw.Trim(), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var day)
            ? day : null;

    /// <summary>Every running process's name - name only, usually visible even as a standard user.</summary>
    static List<string> RunningProcessNames()
    {
        var names = new List<string>();
        foreach (var p in Process.GetProcesses())
        {
            // Reading the name can throw if the process has exited since the snapshot; the rest
            // are still listed.
            try { names.Add(p.ProcessName); }
            catch { /* exited, or not viewable */ }
            finally { p.Dispose(); }
        }
        return names;
    }

    /// <summary>Every service, with whether it runs and starts automatically - a machine can run AnyDesk as a service with nothing on screen.</summary>
    static List<(string, string, bool, bool)> Services(ActionLogger? logger, string moduleId)
    {
        var list = new List<(string, string, bool, bool)>();
        var rows = CimQuery.TryQuery("SELECT Name, DisplayName, State, StartMode FROM Win32_Service",
            logger, moduleId);
        // A failed query gives an empty list, so detection falls back to registry and processes.
        if (rows is null) return list;
        foreach (var row in rows)
        {
            var name = CimQuery.GetString(row, "Name");
            // Display name falls back to the service name, so the display-name match still has
            // text to test.
            if (name is null) continue;
            list.Add((name, CimQuery.GetString(row, "DisplayName") ?? name,
                string.Equals(CimQuery.GetString(row, "State"), "Running", StringComparison.OrdinalIgnoreCase),
                string.Equals(CimQuery.GetString(row, "StartMode"), "Auto", StringComparison.OrdinalIgnoreCase)));
        }
        return list;
    }

    const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    private sealed record Product(
        string Name,
        Regex DisplayName,
        string[] Processes,
        bool ManagedIt = false,
        bool SelfSetUp = false,
        Regex? PartOnly = null,
        string[]? Services = null);

    /// <summary>
    /// Case-insensitive and culture-invariant, so names match the same on any system locale.
    /// </summary>
    static Regex Rx(string pattern) => new(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
