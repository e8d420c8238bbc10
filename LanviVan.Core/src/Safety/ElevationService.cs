using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Win32;

namespace LanviVan.Core.Safety;

/// <summary>Whether this process runs as administrator, and which edition of Windows it runs on.</summary>
public static class ElevationService
{
    private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

    public static bool IsElevated()
    {
        if (!OperatingSystem.IsWindows())
            return false;
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>The edition id Windows reports, e.g. "Professional"; empty when it cannot be read.</summary>
    public static string GetEditionName() =>
        OperatingSystem.IsWindows() ? ReadCurrentVersion("EditionID") ?? string.Empty : string.Empty;

    /// <summary>Server editions have no System Restore.</summary>
    public static bool IsServerSku() =>
        OperatingSystem.IsWindows()
        && string.Equals(ReadCurrentVersion("InstallationType"), "Server", StringComparison.OrdinalIgnoreCase);

    [SupportedOSPlatform("windows")]
    private static string? ReadCurrentVersion(string name)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(CurrentVersionKey);
            return key?.GetValue(name) as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
