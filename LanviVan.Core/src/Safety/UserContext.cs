using System.Runtime.Versioning;
using System.Security.Principal;
using LanviVan.Core.Logging;
using LanviVan.Core.Platform;
using Microsoft.Win32;

namespace LanviVan.Core.Safety;

/// <summary>
/// Who settings should be read from and written to, and how to get at them.
///
/// Brightfix runs elevated, which on most machines is a different account to
/// the one logged in. Everything it touches in HKEY_CURRENT_USER belongs to
/// the elevated account rather than the person at the machine. This reads
/// who is actually signed in and reaches their hive.
///
/// Dispose every registry key returned here.
/// </summary>
[SupportedOSPlatform("windows")]
public static class UserContext
{
    private const string ModuleId = "user-context";
    private const string ProfileList = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";

    public static InteractiveUser Resolve(ActionLogger? logger = null)
    {
        string processName;
        string? processSid = null;
        try
        {
            using var processAccount = WindowsIdentity.GetCurrent();
            processName = processAccount.Name;
            processSid = processAccount.User?.Value;
        }
        catch (Exception ex)
        {
            logger?.Warning("Could not read the current Windows account.", ModuleId, ex.Message);
            return new InteractiveUser("Unknown", null, IsProcessUser: true, HiveLoaded: true, null);
        }

        var sessionUser = SessionUser.ForCurrentProcess();
        var username = PickSignedIn(sessionUser, () =>
        {
            var computer = CimQuery.QueryFirst(
                "SELECT UserName FROM Win32_ComputerSystem", logger, ModuleId, @"root\cimv2");
            return computer is null ? null : CimQuery.GetString(computer, "UserName");
        });

        if (!string.IsNullOrWhiteSpace(username))
        {
            logger?.Debug(
                sessionUser is not null
                    ? $"Signed in to this session: {username}."
                    : $"This session did not say who is signed in. Signed in at the console: {username}.",
                ModuleId);
        }

        if (string.IsNullOrWhiteSpace(username))
        {
            // The common case on a workstation where this is the only account:
            // work on the process account's own hive.
            logger?.Debug(
                "No interactive user reported, using the account this tool runs as.",
                ModuleId);
            return new InteractiveUser(
                processName, processSid,
                IsProcessUser: true, HiveLoaded: true,
                ProfilePath: GetProfilePath(processSid));
        }

        if (username.Equals(processName, StringComparison.OrdinalIgnoreCase))
        {
            return new InteractiveUser(
                processName, processSid,
                IsProcessUser: true, HiveLoaded: true,
                ProfilePath: GetProfilePath(processSid));
        }

        string? sid = null;
        try
        {
            sid = new NTAccount(username).Translate(typeof(SecurityIdentifier)).Value;
        }
        catch (Exception ex)
        {
            logger?.Warning(
                $"Could not work out the account details for {username}. Falling back to the account this tool runs as.",
                ModuleId, ex.Message);
            return new InteractiveUser(
                processName, processSid,
                IsProcessUser: true, HiveLoaded: true,
                ProfilePath: GetProfilePath(processSid));
        }

        var hiveLoaded = IsHiveLoaded(sid);
        if (!hiveLoaded)
        {
            logger?.Warning(
                $"{username} is signed in but their settings are not currently readable. " +
                $"Their settings will be skipped rather than guessed at.",
                ModuleId, null);
        }
        else
        {
            logger?.Info(
                $"Working on settings for {username}, who is signed in, " +
                $"rather than {processName}, which is the account this tool is running as.",
                ModuleId);
        }

        return new InteractiveUser(
            username, sid,
            IsProcessUser: false, HiveLoaded: hiveLoaded,
            ProfilePath: GetProfilePath(sid));
    }

    /// <summary>Prefer who this session says is signed in; fall back to the console account.</summary>
    internal static string? PickSignedIn(string? sessionUser, Func<string?> consoleUser) =>
        string.IsNullOrWhiteSpace(sessionUser) ? consoleUser() : sessionUser;

    public static bool IsHiveLoaded(string sid)
    {
        if (string.IsNullOrWhiteSpace(sid)) return false;
        try
        {
            using var key = Registry.Users.OpenSubKey(sid);
            return key is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Open a key under the signed-in user's hive, or null when it cannot be
    /// opened. The caller owns the returned key and must dispose it.
    /// </summary>
    public static RegistryKey? OpenSubKey(InteractiveUser user, string subKey, RegistryView view, bool writable = false)
    {
        try
        {
            if (user.IsProcessUser || user.Sid is null)
            {
                using var current = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view);
                return current.OpenSubKey(subKey, writable);
            }

            using var hive = RegistryKey.OpenBaseKey(RegistryHive.Users, view);
            return hive.OpenSubKey(user.Sid + @"\" + subKey, writable);
        }
        catch
        {
            return null;
        }
    }

    public static RegistryKey? CreateSubKey(InteractiveUser user, string subKey, RegistryView view)
    {
        try
        {
            if (user.IsProcessUser || user.Sid is null)
            {
                using var current = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view);
                return current.CreateSubKey(subKey, writable: true);
            }

            using var hive = RegistryKey.OpenBaseKey(RegistryHive.Users, view);
            return hive.CreateSubKey(user.Sid + @"\" + subKey, writable: true);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The Startup folder belonging to the signed-in user, or null when it cannot be found.</summary>
    public static string? GetStartupFolder(InteractiveUser user)
    {
        if (user.IsProcessUser)
        {
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            return string.IsNullOrWhiteSpace(folder) ? null : folder;
        }

        if (string.IsNullOrWhiteSpace(user.ProfilePath)) return null;

        var path = Path.Combine(user.ProfilePath,
            @"AppData\Roaming\Microsoft\Windows\Start Menu\Programs\Startup");
        return Directory.Exists(path) ? path : null;
    }

    /// <summary>The signed-in user's local application data folder, or null when it cannot be found.</summary>
    public static string? GetLocalAppData(InteractiveUser user)
        => UserFolder(user, Environment.SpecialFolder.LocalApplicationData, @"AppData\Local");

    /// <summary>The signed-in user's roaming application data folder, or null when it cannot be found.</summary>
    public static string? GetRoamingAppData(InteractiveUser user)
        => UserFolder(user, Environment.SpecialFolder.ApplicationData, @"AppData\Roaming");

    private static string? UserFolder(InteractiveUser user, Environment.SpecialFolder folder, string relative)
    {
        if (user.IsProcessUser)
        {
            var local = Environment.GetFolderPath(folder);
            return string.IsNullOrWhiteSpace(local) ? null : local;
        }

        if (string.IsNullOrWhiteSpace(user.ProfilePath)) return null;

        var path = Path.Combine(user.ProfilePath, relative);
        return Directory.Exists(path) ? path : null;
    }

    private static string? GetProfilePath(string? sid)
    {
        if (string.IsNullOrWhiteSpace(sid)) return null;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(ProfileList + @"\" + sid);
            var path = key?.GetValue("ProfileImagePath") as string;
            return string.IsNullOrWhiteSpace(path)
                ? null
                : Environment.ExpandEnvironmentVariables(path);
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// A Windows account and how to reach its settings.
///
/// When the account is not loaded its settings cannot be read, and they must be
/// left alone rather than guessed at.
/// </summary>
public sealed record InteractiveUser(
    string AccountName,
    string? Sid,
    bool IsProcessUser,
    bool HiveLoaded,
    string? ProfilePath)
{
    /// <summary>The path prefix a scanner or fixer must use for this user's hive.</summary>
    public string RegistryPrefix =>
        !IsProcessUser && Sid is not null ? @"HKU\" + Sid : @"HKCU";

    /// <summary>True when this user's settings can be read and written now.</summary>
    public bool IsUsable => IsProcessUser || (Sid is not null && HiveLoaded);

    public string Description => IsProcessUser
        ? $"{AccountName} (the account this tool is running as)"
        : $"{AccountName} (signed in, different from the account this tool is running as)";
}
