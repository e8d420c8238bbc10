using System.Globalization;
using System.Runtime.Versioning;
using System.Security;
using LanviVan.Core.Support;
using Microsoft.Win32;

namespace LanviVan.Core.Platform;

/// <summary>One package from <c>DISM /Online /Get-Packages /English</c>.</summary>
/// <param name="Identity">The package identity, e.g. Package_for_RollupFix~31bf3856ad364e35~amd64~~19041.4291.1.10.</param>
/// <param name="State">Installed, Superseded, Staged and so on, as DISM words it.</param>
public sealed record ServicingPackage(string Identity, string State)
{
    /// <summary>Whether the package is installed now.</summary>
    public bool IsInstalled => State.Equals("Installed", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// The cumulative update that brought Windows to its current build, and whether the one before it
/// is still in the component store to go back to.
/// </summary>
/// <param name="Package">The installed cumulative update package.</param>
/// <param name="CurrentRevision">The build revision it installed (the running UBR).</param>
/// <param name="PreviousRevision">The newest older revision still in the store; null when Windows has cleared them all away.</param>
public sealed record RemovablePackage(ServicingPackage Package, int CurrentRevision, int? PreviousRevision);

/// <summary>
/// Reads Windows' servicing state: the running build, the installed packages DISM lists, and when a
/// package went in.
/// </summary>
public static class ServicingPackages
{
    private const string PackagesKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\Packages";
    private const string RollupFixPrefix = "Package_for_RollupFix~";

    /// <summary>
    /// The running build and its update revision (UBR), e.g. (26100, 4351), as the support details
    /// read them; null when the revision cannot be read.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static (int Build, int Revision)? CurrentBuild() =>
        WindowsVersion.Current() is { Revision: { } revision } version ? (version.Build, revision) : null;

    /// <summary>
    /// The packages in DISM's English listing, in the order it printed them. Blocks without an
    /// identity are skipped.
    /// </summary>
    public static IReadOnlyList<ServicingPackage> Parse(string? output)
    {
        var packages = new List<ServicingPackage>();
        if (string.IsNullOrEmpty(output))
        {
            return packages;
        }

        string? identity = null, state = null;
        void Flush()
        {
            if (identity is not null)
            {
                packages.Add(new ServicingPackage(identity, state ?? string.Empty));
            }
            identity = state = null;
        }

        foreach (var raw in output.Replace("\r", string.Empty).Split('\n'))
        {
            var colon = raw.IndexOf(':');
            if (colon < 0)
            {
                continue;
            }
            var name = raw[..colon].Trim();
            var value = raw[(colon + 1)..].Trim();
            if (name.Equals("Package Identity", StringComparison.OrdinalIgnoreCase))
            {
                // Each identity starts a new block, so the one before it is complete.
                Flush();
                identity = value;
            }
            else if (name.Equals("State", StringComparison.OrdinalIgnoreCase))
            {
                state = value;
            }
        }
        Flush();
        return packages;
    }

    /// <summary>
    /// The installed cumulative update whose revision is the running one, with the newest older
    /// revision still held in the store. Null when no installed cumulative update matches, so
    /// nothing is offered rather than guessed.
    /// </summary>
    public static RemovablePackage? FindLatestCumulative(IReadOnlyList<ServicingPackage> packages, int currentRevision)
    {
        var rollups = packages
            .Where(p => p.Identity.StartsWith(RollupFixPrefix, StringComparison.OrdinalIgnoreCase))
            .Select(p => (Package: p, Revision: RevisionOf(p.Identity)))
            .Where(p => p.Revision is not null)
            .ToList();

        var current = rollups.FirstOrDefault(p => p.Package.IsInstalled && p.Revision == currentRevision);
        if (current.Package is null)
        {
            return null;
        }

        // Any older rollup still listed (superseded, not yet cleaned up) is one Windows can go back to.
        int? previous = rollups
            .Where(p => p.Revision < currentRevision)
            .Select(p => p.Revision)
            .DefaultIfEmpty(null)
            .Max();
        return new RemovablePackage(current.Package, currentRevision, previous);
    }

    /// <summary>
    /// The revision in a rollup identity's version: 4291 in ...~~19041.4291.1.10. Null when the
    /// version has no second part.
    /// </summary>
    internal static int? RevisionOf(string identity)
    {
        var version = identity[(identity.LastIndexOf('~') + 1)..];
        var parts = version.Split('.');
        return parts.Length >= 2 && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var revision)
            ? revision
            : null;
    }

    /// <summary>
    /// When the package was installed, from the InstallTimeHigh and InstallTimeLow values Component
    /// Based Servicing keeps for it (a FILETIME), as local time; null when they are not there.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static DateTime? InstallTime(string identity)
    {
        // The identity becomes part of a registry path, so a path separator is refused outright.
        if (string.IsNullOrWhiteSpace(identity) || identity.Contains('\\'))
        {
            return null;
        }
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(PackagesKey + "\\" + identity);
            if (key?.GetValue("InstallTimeHigh") is not int high || key.GetValue("InstallTimeLow") is not int low)
            {
                return null;
            }
            var ticks = ((long)(uint)high << 32) | (uint)low;
            return ticks <= 0 ? null : DateTime.FromFileTimeUtc(ticks).ToLocalTime();
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException or ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}
