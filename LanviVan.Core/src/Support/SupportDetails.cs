using LanviVan.Core.Platform;
using LanviVan.Core.Safety;
using Microsoft.Win32;
using System;
using System.Globalization;
using System.Text;
using System.Linq;

namespace LanviVan.Core.Support;

/// <summary>The part of Windows a problem report needs: its build number, and the display name that goes with it ("23H2", "24H2").</summary>
public sealed record WindowsVersion(int Build, int? Revision, string? DisplayVersion, bool IsServer = false)
{
    /// <summary>"Windows 11" from build 22000 on, otherwise "Windows 10", unless Windows reports itself as a Server SKU.</summary>
    public string Name => IsServer ? "Windows Server" : Build >= WindowsLifecycle.FirstWindows11Build ? "Windows 11" : "Windows 10";

    /// <summary>Build number with its revision, the way Windows shows it: "22631.4751".</summary>
    public string BuildText => Revision is int revision
        ? Build.ToString(CultureInfo.InvariantCulture) + "." + revision.ToString(CultureInfo.InvariantCulture)
        : Build.ToString(CultureInfo.InvariantCulture);

    /// <summary>Windows 11 23H2 (build 22631.4751), or the build alone when there is no display version.</summary>
    public override string ToString()
        => string.IsNullOrWhiteSpace(DisplayVersion)
            ? Name + " (build " + BuildText + ")"
            : $"{Name} {DisplayVersion.Trim()} (build {BuildText})";

    /// <summary>
    /// Read from the registry, the same place Windows keeps it. Null when the registry cannot be
    /// opened rather than throwing, because a support line is allowed to say its version is not
    /// known.
    /// </summary>
    public static WindowsVersion? Current()
    {
        // Only security, access and IO failures are caught, so a report can still be built; any
        // other exception reaches the caller.
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            if (key == null) return null;

            // CurrentBuild is read first and CurrentBuildNumber only when it is missing.
            // NumberStyles.None rejects signs, spaces and separators, so " 22631" or "-1" fail and
            // fall through.
            if (!int.TryParse(key.GetValue("CurrentBuild") as string ?? key.GetValue("CurrentBuildNumber") as string,
                    NumberStyles.None, CultureInfo.InvariantCulture, out int build) || build <= 0)
            {
                // A build that is missing, unparsable or zero falls back to the process's own OS
                // version, so a WindowsVersion is still returned.
                build = Environment.OSVersion.Version.Build;
            }
            // UBR is stored as a DWORD, so only a boxed int matches; any other type or a negative
            // value leaves the revision out, and BuildText shows just "22631".
            int? revision = key.GetValue("UBR") is int r && r >= 0 ? r : null;
            // Older builds only have ReleaseId.
            string? display = key.GetValue("DisplayVersion") as string ?? key.GetValue("ReleaseId") as string;

            // The server check sits inside the try, so a failure it raises as one of the caught
            // types also yields null.
            return new WindowsVersion(build, revision, display, ElevationService.IsServerSku());
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
            or UnauthorizedAccessException or System.IO.IOException)
        {
            return null;
        }
    }
}

/// <summary>
/// What someone is asked to read out when a problem goes to support: the app, the Windows it
/// runs on, whether it was elevated, and the log file.
/// </summary>
public sealed record SupportDetails(string ProductName, string AppVersion, WindowsVersion? Windows, bool IsAdministrator, string LogFilePath)
{
    /// <summary>Collect them for this process, with the given app version and log path.</summary>
    public static SupportDetails Collect(string appVersion, string logFilePath)
        => new("Brightfix", appVersion, WindowsVersion.Current(),
               ElevationService.IsElevated(), logFilePath);

    /// <summary>
    /// A heading and four lines: what support asks for first. The log path goes last, and says
    /// so when there is none for this session.
    /// </summary>
    public string ToText()
    {
        var sb = new StringBuilder();
        // Lines end in CRLF whatever the platform, and the last line has none, so pasted text ends
        // on the log path.
        sb.Append(ProductName).Append(" details for support").Append("\r\n");
        sb.Append("App: ").Append(ProductName).Append(' ').Append(AppVersion).Append("\r\n");
        // A null Windows prints "could not be read" rather than an empty field.
        sb.Append("Windows: ").Append(Windows?.ToString() ?? "could not be read").Append("\r\n");
        sb.Append("Running as administrator: ").Append(IsAdministrator ? "Yes" : "No").Append("\r\n");
        sb.Append("Log file: ").Append(string.IsNullOrWhiteSpace(LogFilePath) ? "none for this session" : LogFilePath);
        return sb.ToString();
    }

    public override string ToString() => ToText();
}
