using System.Runtime.Versioning;
using System.Security;
using Microsoft.Win32;

namespace LanviVan.Core.Licensing;

/// <summary>
/// One string value under the program's machine-wide key in HKEY_LOCAL_MACHINE. Outside the data
/// folder and the user profile, so it survives a reinstall and is the same for every account.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class MachineRegistrySlot
{
    /// <summary>The program's own key. Always the 64-bit view, so 32- and 64-bit builds share it.</summary>
    internal static string KeyPath => @"SOFTWARE\" + AppInfo.Name;

    /// <summary>The value's text, or null when it is absent, not a string, or cannot be read.</summary>
    internal static string? Read(string valueName)
    {
        try
        {
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hive.OpenSubKey(KeyPath, writable: false);
            return key?.GetValue(valueName) as string;
        }
        catch (Exception exception) when (exception is SecurityException or UnauthorizedAccessException
            or IOException or ObjectDisposedException)
        {
            return null;
        }
    }

    /// <summary>Stores the text, creating the key when needed. False when it could not be written.</summary>
    internal static bool Write(string valueName, string text)
    {
        try
        {
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hive.CreateSubKey(KeyPath, writable: true);
            key.SetValue(valueName, text, RegistryValueKind.String);
            return true;
        }
        catch (Exception exception) when (exception is SecurityException or UnauthorizedAccessException
            or IOException or ObjectDisposedException)
        {
            // A standard account cannot write here; the file copy still carries the record.
            return false;
        }
    }
}
