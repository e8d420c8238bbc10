/*
 * Sorts file extensions into everyday groups and describes those groups for the space report.
 * Build fills a case-insensitive lookup once, when the type is first used, and GroupOf reads it,
 * falling back to Other for any extension not listed. Summarise sends each extension row through
 * GroupOf and adds up files, allocated bytes and logical bytes per group. It drops groups with no
 * files and orders the rest biggest first, breaking ties by the enum's own order. Inside each
 * group, rows are ordered by allocated size and then by ordinal extension name. NameOf and
 * ExplanationOf give each group its title and one-line description.
 */
namespace LanviVan.Core.Space;

/// Reports files by kind of file rather than by folder, in everyday words.
public static class FileTypeGroups
{
    /// <summary>
    /// Runs once, through the ByExtension initialiser, and returns the finished extension-to-group
    /// map.
    /// </summary>
    private static Dictionary<string, SpaceFileGroup> Build()
    {
        // OrdinalIgnoreCase makes "JPG" and "jpg" the same key, so callers need not lower-case
        // extensions. Keys carry no leading dot, so looking up ".jpg" finds nothing and the file
        // lands in Other.
        var map = new Dictionary<string, SpaceFileGroup>(StringComparer.OrdinalIgnoreCase);

        // Local helper that writes into map. An extension already present is overwritten, so if
        // one appears in two lists, the later Add call decides its group.
        void Add(SpaceFileGroup group, string list)
        {
            // RemoveEmptyEntries lets a list contain doubled or stray spaces without creating an
            // empty-string key.
            foreach (var e in list.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                map[e] = group;
        }

        Add(SpaceFileGroup.Videos, "mp4 m4v mov avi mkv wmv flv webm mpg mpeg m2ts mts ts 3gp vob");

        Add(SpaceFileGroup.Photos, "jpg jpeg jfif png gif bmp tif tiff heic heif webp raw cr2 cr3 nef arw dng orf rw2 psd svg");

        Add(SpaceFileGroup.Music, "mp3 wav flac aac m4a ogg wma opus aif aiff mid midi");

        Add(SpaceFileGroup.Documents,
            "pdf doc docx docm xls xlsx xlsm ppt pptx odt ods odp rtf txt md csv epub one pst ost");

        Add(SpaceFileGroup.Archives, "zip rar 7z tar gz tgz bz2 xz zst lz");

        Add(SpaceFileGroup.Installers,
            "msi msp msu msix msixbundle appx appxbundle cab");

        Add(SpaceFileGroup.DiskImages,
            "iso img vhd vhdx avhdx vmdk vdi qcow2 wim esd");

        // These game package formats get their own group, separate from the general Archives list
        // above.
        Add(SpaceFileGroup.Games, "pak vpk bsa ba2 upk rpf forge wad gpk");

        // exe and dll sit here, so installers shipped as .exe count as System, not Installers.
        Add(SpaceFileGroup.System,
            "exe dll sys drv mui cat manifest mum inf pnf ocx cpl efi etl evtx edb dmp blf regtrans-ms");

        // Extensions are not checked against a fixed set, so any string reaching GroupOf that is
        // not one of these keys is reported as Other.
        return map;
    }

    /// Which group an extension belongs in; Other when it is in no list.
    public static SpaceFileGroup GroupOf(string extension)
        => ByExtension.TryGetValue(extension, out var g) ? g : SpaceFileGroup.Other;

    /// Plain name for the whole group, for the report page.
    public static string NameOf(SpaceFileGroup group) => group switch
    {
        SpaceFileGroup.Videos     => "Videos",
        SpaceFileGroup.Photos     => "Photos and pictures",
        SpaceFileGroup.Music      => "Music and sound",
        SpaceFileGroup.Documents  => "Documents",
        SpaceFileGroup.Archives   => "Compressed files",
        SpaceFileGroup.Installers => "Installers and updates",
        SpaceFileGroup.DiskImages => "Disk images",
        SpaceFileGroup.Games      => "Game data",
        SpaceFileGroup.System     => "Programs and Windows files",
        _                         => "Everything else",
    };

    /// One line in everyday words, naming the kinds of files in the group.
    public static string ExplanationOf(SpaceFileGroup group) => group switch
    {
        SpaceFileGroup.Videos     => "Films and clips, such as phone videos and recordings.",
        SpaceFileGroup.Photos     => "Pictures, photos and drawings.",
        SpaceFileGroup.Music      => "Songs, recordings and other sound files.",
        SpaceFileGroup.Documents  => "Letters, spreadsheets, PDFs and saved email.",
        SpaceFileGroup.Archives   => "Zip and similar files that hold other files packed together.",
        SpaceFileGroup.Installers => "Files that install programs or Windows updates.",
        SpaceFileGroup.DiskImages => "Copies of whole discs or drives, such as ISO files and virtual machine drives.",
        SpaceFileGroup.Games      => "The large data files games keep their worlds in.",
        SpaceFileGroup.System     => "The programs on this PC and the files Windows itself runs on.",
        _                         => "Files of any other kind.",
    };

    /// Groups extension rows into the report's groups, biggest first, with the order of
    /// its groups stable.
    public static IReadOnlyList<SpaceTypeGroup> Summarise(IEnumerable<SpaceExtension> extensions)
        => extensions
           .GroupBy(e => GroupOf(e.Extension))
           .Select(g => new SpaceTypeGroup(
               g.Key, NameOf(g.Key), ExplanationOf(g.Key),
               g.Sum(e => e.Files), g.Sum(e => e.Allocated), g.Sum(e => e.Logical),
               g.OrderByDescending(e => e.Allocated).ThenBy(e => e.Extension, StringComparer.Ordinal).ToList()))
           .Where(g => g.Files > 0)
           .OrderByDescending(g => g.Allocated)
           .ThenBy(g => g.Group)
           .ToList();

    /// <summary>
    /// Static field initialisers run before any static member of the class is used, so GroupOf
    /// never sees this null even though it is declared last. Build is called exactly once.
    /// </summary>
    private static readonly Dictionary<string, SpaceFileGroup> ByExtension = Build();
}
