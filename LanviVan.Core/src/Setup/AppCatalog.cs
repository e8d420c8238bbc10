namespace LanviVan.Core.Setup;

/// <summary>
/// The fixed lists the set-up tool works from: the programs it offers to install, the trial and
/// sponsored Store apps it offers to remove, the desktop trials it only points out, and the
/// Windows apps it never removes. Nothing outside these lists is ever installed or removed.
/// </summary>
public static class AppCatalog
{
    private const string Browsers = "Web browsers";
    private const string Documents = "Documents and PDF";
    private const string Media = "Music and video";
    private const string Tools = "Handy tools";

    /// <summary>The programs offered for install, in the order they are shown and run.</summary>
    public static IReadOnlyList<InstallOffer> Installs { get; } =
    [
        new("Google.Chrome", "Google Chrome", Browsers, "Google", InstallSource.Winget),
        new("Mozilla.Firefox", "Firefox", Browsers, "Mozilla", InstallSource.Winget),
        new("Adobe.Acrobat.Reader.64-bit", "Adobe Acrobat Reader", Documents, "Adobe", InstallSource.Winget),
        new("TheDocumentFoundation.LibreOffice", "LibreOffice", Documents, "The Document Foundation", InstallSource.Winget),
        new("VideoLAN.VLC", "VLC media player", Media, "VideoLAN", InstallSource.Winget),
        // Spotify installs from the Store; a copy from its own installer counts as already there.
        new("9NCBCSZSJRSB", "Spotify", Media, "Spotify AB", InstallSource.MicrosoftStore,
            AlsoInstalledAs: "Spotify.Spotify", StoreFamily: "SpotifyAB.SpotifyMusic_zpdnekdrzrea0"),
        new("7zip.7zip", "7-Zip", Tools, "Igor Pavlov", InstallSource.Winget),
        new("Notepad++.Notepad++", "Notepad++", Tools, "Notepad++ Team", InstallSource.Winget),
    ];

    /// <summary>The trial and sponsored Store apps offered for removal.</summary>
    public static IReadOnlyList<RemovalOffer> Removals { get; } =
    [
        new("king.com.CandyCrushSaga_kgqvnymyfvs32", "Candy Crush Saga", "King", "9NBLGGH18846"),
        new("Microsoft.MicrosoftSolitaireCollection_8wekyb3d8bbwe", "Microsoft Solitaire Collection", "Microsoft", "9WZDNCRFHWD2"),
        new("Disney.37853FC22B2CE_6rarf9sa4v8jt", "Disney+", "Disney", "9NXQXXLFST89"),
        new("AmazonVideo.PrimeVideo_pwbj9vvecjh7j", "Prime Video", "Amazon", "9P6RC76MSMMJ"),
        new("BytedancePte.Ltd.TikTok_6yccndn6064se", "TikTok", "TikTok Pte. Ltd.", "9NH2GPH4JZS4"),
    ];

    /// <summary>
    /// Desktop trials that often come on a new computer. They are only pointed out: a desktop
    /// program has its own uninstaller, so the person removes it from Installed apps.
    /// </summary>
    public static IReadOnlyList<DesktopTrial> DesktopTrials { get; } =
    [
        new("McAfee", ["McAfee, LLC", "McAfee, Inc.", "McAfee"]),
        new("Norton", ["NortonLifeLock Inc", "NortonLifeLock Inc.", "Gen Digital Inc.", "Symantec Corporation"]),
        new("WildTangent Games", ["WildTangent", "WildTangent Games"]),
        new("ExpressVPN", ["ExpressVPN"]),
    ];

    /// <summary>
    /// Package identity names of Windows' own apps. A removal is refused for any of these even if
    /// it were listed above, and app auto-update leaves them to Windows.
    /// </summary>
    public static IReadOnlyList<string> NeverRemoved { get; } =
    [
        "Microsoft.WindowsStore",
        "Microsoft.StorePurchaseApp",
        "Microsoft.DesktopAppInstaller",
        "Microsoft.SecHealthUI",
        "Microsoft.WindowsTerminal",
        "Microsoft.WindowsNotepad",
        "Microsoft.Windows.Photos",
        "Microsoft.WindowsCalculator",
        "Microsoft.VCLibs.140.00",
        "Microsoft.VCLibs.140.00.UWPDesktop",
        "Microsoft.UI.Xaml.2.8",
        "Microsoft.NET.Native.Framework.2.2",
        "Microsoft.NET.Native.Runtime.2.2",
    ];

    /// <summary>The install entry with this id, ignoring case; null when it is not on the list.</summary>
    public static InstallOffer? FindInstall(string? id) =>
        id is null ? null : Installs.FirstOrDefault(o => o.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>The removal entry for this package family, ignoring case; null when it is not on the list.</summary>
    public static RemovalOffer? FindRemoval(string? familyName) =>
        familyName is null ? null : Removals.FirstOrDefault(o => o.FamilyName.Equals(familyName, StringComparison.OrdinalIgnoreCase));

    /// <summary>The desktop trial a program's publisher belongs to; null when it is none of them.</summary>
    public static DesktopTrial? FindDesktopTrial(string? publisher)
    {
        if (string.IsNullOrWhiteSpace(publisher))
        {
            return null;
        }
        var wanted = publisher.Trim();
        return DesktopTrials.FirstOrDefault(t => t.Publishers.Any(p => p.Equals(wanted, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Whether winget may be asked about this id: a catalogue id, or the other id a catalogued
    /// program may already be installed under.
    /// </summary>
    public static bool IsInstallId(string? id) =>
        id is not null && Installs.Any(o =>
            o.Id.Equals(id, StringComparison.OrdinalIgnoreCase)
            || (o.AlsoInstalledAs is { } also && also.Equals(id, StringComparison.OrdinalIgnoreCase)));

    /// <summary>Whether a package family belongs to one of Windows' own apps, which are never removed.</summary>
    public static bool IsProtected(string? familyName)
    {
        if (string.IsNullOrWhiteSpace(familyName))
        {
            // An unnamed family cannot be shown to be safe, so it is treated as protected.
            return true;
        }
        var cut = familyName.LastIndexOf('_');
        var identity = cut > 0 ? familyName[..cut] : familyName;
        return NeverRemoved.Any(n => n.Equals(identity, StringComparison.OrdinalIgnoreCase));
    }
}
