using LanviVan.Core.Logging;

namespace LanviVan.Core.Platform;

/// <summary>
/// Builds the Windows and drivers card from what Windows itself reports: the two update
/// times, whether a servicing restart is waiting, the PC maker and the maker apps that are
/// actually on the machine.
/// </summary>
/// <remarks>
/// No network.
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class WindowsAndDriversProbe
{
    /// <summary>Action id written to the action log for every step of this card.</summary>
    public const string LogId = "windows-and-drivers";

    /// <summary>
    /// Relative path shared by the current-user and other-user hive lookups below, which add
    /// different prefixes.
    /// </summary>
    private const string PackageRepository =
        @"Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";

    public static WindowsAndDriversInfo Read(ActionLogger? logger)
    {
        // Reading errors are left to GetTimes; the card still builds with whatever times it
        // returns.
        UpdateTimes times = WindowsUpdateInfo.GetTimes(logger, LogId);

        bool? pending;
        // Only access and I/O failures mean "unknown"; other exceptions propagate.
        try
        {
            pending = ServicingState.Read().RestartPending;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            pending = null;
        }

        string? maker = null;
        string? model = null;
        string? biosVersion = null;
        DateTime? biosDate = null;

        // WMI queries take the logger, so without one the maker, model and BIOS fields stay null.
        if (logger is not null)
        {
            System.Management.ManagementBaseObject? system = CimQuery.QueryFirst(
                "SELECT Manufacturer, Model FROM Win32_ComputerSystem", logger, LogId);
            maker = system is not null ? CimQuery.GetString(system, "Manufacturer") : null;
            model = system is not null ? CimQuery.GetString(system, "Model") : null;

            System.Management.ManagementBaseObject? bios = CimQuery.QueryFirst(
                "SELECT SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS", logger, LogId);
            biosVersion = bios is not null ? CimQuery.GetString(bios, "SMBIOSBIOSVersion") : null;
            biosDate = bios is not null ? CimQuery.GetDateTime(bios, "ReleaseDate") : null;
        }

        // Packages are registered per user, so the lookup targets the interactive user even when
        // this process runs as someone else.
        LanviVan.Core.Safety.InteractiveUser user = LanviVan.Core.Safety.UserContext.Resolve(logger);
        Dictionary<string, string> packages = ReadPackages(user, logger);

        // Both Program Files folders are checked because a desktop app may be installed as 32-bit
        // or 64-bit.
        string[] programFolders =
        [
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        ];

        IReadOnlyList<MakerApp> makerApps = MakerApps.Find(
            name => packages.TryGetValue(name, out string? aumid) ? aumid : null,
            programFolders,
            System.IO.File.Exists);

        return new WindowsAndDriversInfo(times, pending, maker, model, biosVersion, biosDate, makerApps);
    }

    /// <summary>
    /// Maps each known package family name to the AUMID it registered, from
    /// <c>Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages</c>
    /// in the interactive user's hive. Package keys are package full names; only the part
    /// before the first underscore is matched, and the rest is never shown.
    /// </summary>
    private static Dictionary<string, string> ReadPackages(
        LanviVan.Core.Safety.InteractiveUser user,
        ActionLogger? logger)
    {
        // Case-insensitive so a family name matches however the registry key is cased.
        Dictionary<string, string> result = new(StringComparer.OrdinalIgnoreCase);

        try
        {
            // When this process runs as the interactive user its own hive holds the package
            // keys; otherwise read that user's classes hive.
            using Microsoft.Win32.RegistryKey? repository = user.IsProcessUser
                ? Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + PackageRepository)
                : user.Sid is null ? null : Microsoft.Win32.Registry.Users.OpenSubKey(user.Sid + @"_Classes\" + PackageRepository);

            if (repository is null)
            {
                // No hive or no repository key simply means no packaged apps were found.
                return result;
            }

            // Only the known family names are kept, so nothing else from the package list is
            // stored.
            HashSet<string> wanted = new(
                MakerApps.Known.SelectMany(k => k.PackageNames),
                StringComparer.OrdinalIgnoreCase);

            foreach (string packageKey in repository.GetSubKeyNames())
            {
                // A package full name has five underscore-separated fields (name, version,
                // architecture, resource id, publisher id); anything shorter is skipped. Once a
                // family has an AUMID, later versions of it are ignored.
                string[] split = packageKey.Split('_');
                if (split.Length < 5 || !wanted.Contains(split[0]) || result.ContainsKey(split[0]))
                {
                    continue;
                }

                try
                {
                    // The first subkey with a valid AUMID is enough.
                    using Microsoft.Win32.RegistryKey? package = repository.OpenSubKey(packageKey);
                    if (package is null)
                    {
                        continue;
                    }

                    foreach (string sub in package.GetSubKeyNames())
                    {
                        using Microsoft.Win32.RegistryKey? schema = package.OpenSubKey(sub);
                        string? aumid = schema?.GetValue("AppUserModelID") as string;
                        // Only a well-formed AUMID is stored, since the value later goes to a
                        // launcher.
                        if (MakerApps.IsAumid(aumid))
                        {
                            result[split[0]] = aumid!;
                            break;
                        }
                    }
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
                {
                    // One unreadable package is not the whole answer.
                }
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            // Whatever was collected before the failure is still returned.
            logger?.Debug("Could not read the app package list: " + ex.Message, LogId);
        }

        return result;
    }
}
