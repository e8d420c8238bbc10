using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;

namespace LanviVan.Core.Setup;

/// <summary>
/// Reads and takes apart Windows package full names for the set-up tool's removals.
/// </summary>
public static class AppxPackages
{
    /// <summary>ERROR_INSUFFICIENT_BUFFER: the answer to the first call, which only asks how much room the names need.</summary>
    private const int ErrorInsufficientBuffer = 122;

    /// <summary>PACKAGE_FILTER_HEAD | PACKAGE_FILTER_DIRECT: the installed main packages, not frameworks or resources.</summary>
    private const uint PackageFilterHeadDirect = 0x10 | 0x20;

    /// <summary>
    /// Takes a package full name apart, or returns null for anything that is not shaped the way
    /// Windows writes one. The name is later put inside a PowerShell string, so nothing outside
    /// the documented characters is let through.
    /// </summary>
    public static PackageFullName? Parse(string? fullName)
    {
        if (string.IsNullOrWhiteSpace(fullName))
        {
            return null;
        }
        var match = FullNameShape.Match(fullName);
        if (!match.Success)
        {
            return null;
        }
        return new PackageFullName(fullName,
            match.Groups["name"].Value,
            match.Groups["publisher"].Value);
    }

    /// <summary>
    /// The full names of the packages in one family installed for the account this process runs as.
    /// Empty when there are none or the family could not be read.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static IReadOnlyList<string> FullNamesFor(string familyName)
    {
        if (string.IsNullOrWhiteSpace(familyName))
        {
            return [];
        }

        // The first call only asks how many names there are and how much room they need.
        uint count = 0;
        uint length = 0;
        int status = FindPackagesByPackageFamily(familyName, PackageFilterHeadDirect, ref count, null, ref length, null, null);
        if (count == 0 || (status != 0 && status != ErrorInsufficientBuffer))
        {
            return [];
        }

        var pointers = new IntPtr[count];
        var buffer = new char[length];
        var properties = new uint[count];
        status = FindPackagesByPackageFamily(familyName, PackageFilterHeadDirect, ref count, pointers, ref length, buffer, properties);
        if (status != 0)
        {
            return [];
        }

        // The names sit one after another in the buffer, each ended by a NUL.
        var names = new List<string>((int)count);
        var text = new string(buffer, 0, (int)Math.Min(length, (uint)buffer.Length));
        foreach (var name in text.Split('\0', StringSplitOptions.RemoveEmptyEntries))
        {
            names.Add(name);
        }
        return names;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int FindPackagesByPackageFamily(
        string packageFamilyName,
        uint packageFilters,
        ref uint count,
        [Out] IntPtr[]? packageFullNames,
        ref uint bufferLength,
        [Out] char[]? buffer,
        [Out] uint[]? packageProperties);

    /// <summary>Name_Version_Architecture_ResourceId_PublisherId, with the characters Windows allows in each.</summary>
    private static readonly Regex FullNameShape = new(@"^(?<name>[A-Za-z0-9.\-]{3,50})_(?<version>\d{1,5}\.\d{1,5}\.\d{1,5}\.\d{1,5})_(?<arch>x86|x64|arm|arm64|neutral)_(?<resource>[A-Za-z0-9.\-]{0,30})_(?<publisher>[a-z0-9]{13})$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
}
