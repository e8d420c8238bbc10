using System.Globalization;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using LanviVan.Core.Logging;
using LanviVan.Core.Modules;
using LanviVan.Core.Platform;

namespace LanviVan.Core.Drivers;

/// <summary>
/// The driver store as Windows lists it: <c>pnputil /enum-drivers</c> gives the third-party packages, and
/// <c>Win32_PnPSignedDriver</c> says which devices run on each one and whether Windows holds its signature valid.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed partial class WindowsDriverStoreReader(ActionLogger logger) : IDriverStoreReader
{
    private const string ModuleId = "driver-inventory";

    /// <inheritdoc />
    public IReadOnlyList<DriverPackage> Packages()
    {
        // The interface is synchronous, and the runner does not come back to the caller's context, so waiting
        // here cannot lock up.
        ProcessResult result = ProcessRunner.RunAsync(DriverBackupModule.PnpUtilPath, "/enum-drivers", logger, ModuleId, TimeSpan.FromMinutes(2))
            .GetAwaiter().GetResult();
        if (!result.Succeeded)
        {
            logger.Warning("pnputil could not list the driver store.", ModuleId, result.CombinedOutput);
            return [];
        }

        // Devices per package, and the packages Windows holds unsigned, from the installed-driver list.
        var devices = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var unsigned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in CimQuery.TryQuery("SELECT InfName, IsSigned FROM Win32_PnPSignedDriver", logger, ModuleId,
                     timeout: TimeSpan.FromSeconds(90)) ?? [])
        {
            if (row.GetString("InfName") is not { Length: > 0 } inf)
            {
                continue;
            }

            devices[inf] = devices.GetValueOrDefault(inf) + 1;
            if (row.GetBool("IsSigned") == false)
            {
                unsigned.Add(inf);
            }
        }

        return [.. ParsePnpUtil(result.StandardOutput).Select(p => p with
        {
            DevicesUsingIt = devices.GetValueOrDefault(p.PublishedName),
            Signer = unsigned.Contains(p.PublishedName) ? "Not valid: " + (p.Signer ?? "no signer") : p.Signer,
        })];
    }

    /// <summary>
    /// The packages out of <c>pnputil /enum-drivers</c>: one block of "Label: value" lines per package, blank lines
    /// between. The English labels are read by name; on a Windows in another language the lines are read in the
    /// order pnputil always writes them (published name, original name, provider, class), and the version is the
    /// line shaped like "MM/DD/YYYY version" with the signer after it. Device counts are left at 0.
    /// </summary>
    internal static IReadOnlyList<DriverPackage> ParsePnpUtil(string output)
    {
        var packages = new List<DriverPackage>();
        var block = new List<(string Label, string Value)>();

        foreach (string raw in output.Split('\n').Append(string.Empty))
        {
            string line = raw.TrimEnd('\r');
            int colon = line.IndexOf(':');
            if (line.Trim().Length > 0 && colon > 0)
            {
                block.Add((line[..colon].Trim(), line[(colon + 1)..].Trim()));
                continue;
            }

            if (line.Trim().Length == 0 && block.Count > 0)
            {
                if (FromBlock(block) is { } package)
                {
                    packages.Add(package);
                }

                block.Clear();
            }
        }

        return packages;
    }

    private static DriverPackage? FromBlock(List<(string Label, string Value)> block)
    {
        string? Named(string label) => block.FirstOrDefault(l => l.Label.Equals(label, StringComparison.OrdinalIgnoreCase)).Value;

        string? published = Named("Published Name");
        bool english = published is not null;
        // Every package in the store is published as oemNN.inf, which also tells a package block from the
        // tool's heading line.
        published ??= block[0].Value;
        if (!OemInf().IsMatch(published))
        {
            return null;
        }

        int versionAt = block.FindIndex(l => VersionLine().IsMatch(l.Value));
        string? versionLine = english ? Named("Driver Version") : versionAt >= 0 ? block[versionAt].Value : null;
        string? signer = english ? Named("Signer Name") : versionAt >= 0 && versionAt + 1 < block.Count ? block[versionAt + 1].Value : null;

        DateTime? date = null;
        string? version = versionLine;
        if (versionLine is not null && VersionLine().Match(versionLine) is { Success: true } m)
        {
            date = DateTime.TryParseExact(m.Groups["date"].Value, "M/d/yyyy", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var d) ? d : null;
            version = m.Groups["version"].Value;
        }

        return new DriverPackage(
            published,
            Blank(english ? Named("Original Name") : block.ElementAtOrDefault(1).Value),
            Blank(english ? Named("Provider Name") : block.ElementAtOrDefault(2).Value),
            Blank(english ? Named("Class Name") : block.ElementAtOrDefault(3).Value),
            Blank(version),
            date,
            Blank(signer),
            0);
    }

    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    [GeneratedRegex(@"^oem\d+\.inf$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex OemInf();

    [GeneratedRegex(@"^(?<date>\d{1,2}/\d{1,2}/\d{4})\s+(?<version>\S+)$", RegexOptions.CultureInvariant)]
    private static partial Regex VersionLine();
}
