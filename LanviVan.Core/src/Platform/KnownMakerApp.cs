using LanviVan.Core.Safety;

namespace LanviVan.Core.Platform;

/// <summary>
/// A machine-maker app Brightfix knows about: where to look for it and what to call it.
/// </summary>
/// <param name="PackageNames">MSIX package (family) names, tried in order; the first
/// package that resolves to an application wins.</param>
/// <param name="ProgramFiles">Install paths relative to a Program Files folder, for
/// machines where the app shows no package.</param>
public sealed record KnownMakerApp(
    string Name,
    IReadOnlyList<string> PackageNames,
    IReadOnlyList<string> ProgramFiles);

/// <summary>
/// Static, side-effect-free logic for the maker apps: the known list, matching what is
/// installed, and validating a name before it goes near a launcher.
/// </summary>
public static class MakerApps
{
    /// <summary>The known maker apps, in display order.</summary>
    public static IReadOnlyList<KnownMakerApp> Known { get; } =
    [
        new KnownMakerApp(
            "Dell SupportAssist",
            ["DellInc.DellSupportAssistforPCs"],
            [@"Dell\SupportAssistAgent\bin\SupportAssist.exe"]),
        new KnownMakerApp(
            "Dell Command Update",
            ["DellInc.DellCommandUpdate"],
            [@"Dell\CommandUpdate\DellCommandUpdate.exe"]),
        new KnownMakerApp(
            "HP Support Assistant",
            ["AD2F1837.HPSupportAssistant"],
            [@"Hewlett-Packard\HP Support Framework\HPSF.exe"]),
        new KnownMakerApp(
            "Lenovo Vantage",
            ["E046963F.LenovoCompanion"],
            []),
        new KnownMakerApp(
            "Lenovo Commercial Vantage",
            ["E046963F.LenovoSettingsforEnterprise"],
            []),
        new KnownMakerApp(
            "MyASUS",
            ["B9ECED6F.ASUSPCAssistant"],
            []),
        new KnownMakerApp(
            "Acer Care Center",
            // Either package can be present.
            ["AcerIncorporated.AcerCareCenterS", "AcerIncorporated.AcerCareCenter"],
            []),
        new KnownMakerApp(
            "MSI Center",
            ["9426MICRO-STARINTERNATION.MSICenter"],
            []),
        new KnownMakerApp(
            "Surface app",
            // Harmless elsewhere because the package lookup finds nothing.
            ["Microsoft.SurfaceHub"],
            []),
    ];

    /// <summary>
    /// Matches the known maker apps against what is present.
    /// </summary>
    /// <remarks>
    /// <para><paramref name="packageAumid"/> is called with one package family name; it
    /// returns the AUMID to launch, or null when the package is not installed (or cannot be
    /// launched by an AUMID).</para>
    /// <para><paramref name="programFolders"/> are checked only when no package was found,
    /// and <paramref name="fileExists"/> is injected so this stays testable.</para>
    /// </remarks>
    public static IReadOnlyList<MakerApp> Find(
        Func<string, string?> packageAumid,
        IReadOnlyList<string> programFolders,
        Func<string, bool> fileExists)
    {
        // Order follows Known, so the result keeps display order; each known app appears at most
        // once.
        var found = new List<MakerApp>();

        foreach (KnownMakerApp app in Known)
        {
            // Package names are tried in list order and the first non-blank AUMID wins, so for
            // Acer the "S" package is preferred when both are present.
            string? aumid = app.PackageNames
                .Select(packageAumid)
                .FirstOrDefault(a => !string.IsNullOrWhiteSpace(a));
            // A packaged match skips the Program Files check entirely, so an app found both ways
            // is always reported as Packaged.
            if (aumid is not null)
            {
                found.Add(new MakerApp(app.Name, MakerAppKind.Packaged, aumid));
                continue;
            }

            // Relative paths are the outer loop and folders the inner one, so with two folders and
            // one path the order is ProgramFiles then ProgramFilesX86; blank folders are skipped
            // rather than combined into a bare relative path.
            string? exe = app.ProgramFiles
                .SelectMany(relative => programFolders
                    .Where(f => !string.IsNullOrWhiteSpace(f))
                    .Select(f => System.IO.Path.Combine(f, relative)))
                .FirstOrDefault(fileExists);
            if (exe is not null)
            {
                found.Add(new MakerApp(app.Name, MakerAppKind.Desktop, exe));
            }
        }

        // Empty when nothing matched; callers show a "none found" line rather than treating this
        // as an error.
        return found;
    }

    /// <summary>
    /// True if <paramref name="value"/> looks like an AUMID
    /// (<c>PackageFamilyName!AppId</c>).
    /// </summary>
    public static bool IsAumid(string? value)
    {
        // Requires a family name of 2 to 50 characters, an underscore, a 13-character lowercase
        // publisher id, then "!" and an app id of 1 to 64 characters starting with a letter. Null
        // never matches.
        return value is not null
            && System.Text.RegularExpressions.Regex.IsMatch(
                value,
                @"^[A-Za-z0-9][A-Za-z0-9.\-]{1,49}_[a-z0-9]{13}![A-Za-z][A-Za-z0-9.]{0,63}$");
    }
}
