using Microsoft.Win32;

namespace LanviVan.Core.Updating;

/// <summary>
/// How the installer identified this installation.
/// Inno Setup writes this registry key when it installs; it is only ever read here.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class InstallInfo
{
    /// <summary>The <c>AppId</c> from LanviVan.iss. Changing this would orphan every installed copy.</summary>
    public const string AppId = "{198BF6A3-E58D-4E14-B6AB-BDC2D3CCE9F2}";

    /// <summary>
    /// Inno Setup names its uninstall key after the AppId with "_is1" added, so changing AppId also
    /// moves this path.
    /// </summary>
    public const string UninstallKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + AppId + "_is1";

    /// <summary>The folder the installer recorded, or <c>null</c> if Brightfix is not installed or the key cannot be read.</summary>
    public static string? InstalledFolder()
    {
        try
        {
            // The 64-bit view is opened explicitly so that a 32-bit process still finds the same
            // key.
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = root.OpenSubKey(UninstallKeyPath);
            return key?.GetValue("InstallLocation") as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Tell the installed and the portable copy apart by where the running copy actually is.
    /// Only the folder the installer recorded counts as installed.
    /// </summary>
    public static bool IsInstalledCopy()
    {
        // ProcessPath can be null. IsSameFolder then returns false, so the copy counts as
        // portable.
        return IsSameFolder(Path.GetDirectoryName(Environment.ProcessPath), InstalledFolder());
    }

    /// <summary>Compare two folders however they were written down. A registry value carries the trailing slash Inno adds; the running copy does not.</summary>
    internal static bool IsSameFolder(string? running, string? recorded)
    {
        // A blank path on either side never matches, so a missing registry value can never make a
        // copy look installed.
        if (string.IsNullOrWhiteSpace(running) || string.IsNullOrWhiteSpace(recorded))
        {
            return false;
        }

        try
        {
            // Both paths are trimmed and made absolute before their trailing separators are
            // removed. This means "C:\App\" and "C:\App" compare as equal, ignoring case.
            var a = Path.TrimEndingDirectorySeparator(Path.GetFullPath(running.Trim()));
            var b = Path.TrimEndingDirectorySeparator(Path.GetFullPath(recorded.Trim()));
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }
}
