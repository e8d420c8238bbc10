namespace LanviVan.Core.Space;

/// <summary>
/// The small decisions the scanner makes about each entry: what it is, what it takes on disk and
/// how its path is written.
/// </summary>
internal static class SpaceRules
{
    /// <summary>The bit of a reparse tag that marks a name surrogate: a junction, symbolic link or mount point.</summary>
    private const uint NameSurrogate = 0x20000000;

    /// <summary>FILE_ATTRIBUTE_RECALL_ON_OPEN: a folder whose contents are fetched when it is opened.</summary>
    private const FileAttributes RecallOnOpen = (FileAttributes)0x00040000;

    /// <summary>FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS: a file whose data is fetched when it is read.</summary>
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x00400000;

    /// <summary>The text after the last dot of a file name, without the dot; empty when there is none.</summary>
    public static ReadOnlySpan<char> ExtensionOf(string name)
    {
        var dot = name.LastIndexOf('.');
        return dot < 0 ? ReadOnlySpan<char>.Empty : name.AsSpan(dot + 1);
    }

    /// <summary>
    /// A name joined onto its folder with one separator, so a drive root gives <c>C:\x</c> rather
    /// than <c>C:\\x</c>.
    /// </summary>
    public static string Join(string folder, string name)
        => Path.EndsInDirectorySeparator(folder) ? folder + name : folder + Path.DirectorySeparatorChar + name;

    /// <summary>
    /// Whether the entry leads somewhere else: a reparse point whose tag is a name surrogate. Such an
    /// entry is counted where it really is, so it is never followed.
    /// </summary>
    public static bool IsLink(in SpaceEntry entry)
        => entry.IsReparsePoint && (entry.ReparseTag & NameSurrogate) != 0;

    /// <summary>Whether a file's data is only in the cloud, so it takes no room here.</summary>
    public static bool IsCloudOnly(FileAttributes attributes)
        => (attributes & (RecallOnDataAccess | FileAttributes.Offline)) != 0;

    /// <summary>Whether a folder's contents are only in the cloud; opening it would fetch them, so it is not opened.</summary>
    public static bool IsCloudOnlyFolder(in SpaceEntry entry)
        => entry.IsDirectory && (entry.Attributes & (RecallOnOpen | RecallOnDataAccess)) != 0;

    /// <summary>Whether the file's length may overstate what it takes, so Windows has to be asked.</summary>
    public static bool NeedsCompressedSize(in SpaceEntry entry)
        => (entry.Attributes & (FileAttributes.Compressed | FileAttributes.SparseFile)) != 0;

    /// <summary>
    /// What the file takes on disk: its compressed size when known, otherwise its length, rounded up
    /// to whole clusters. A cloud-only file takes nothing; with no cluster size the length stands.
    /// </summary>
    public static long Allocated(in SpaceEntry entry, long clusterSize, long? compressedSize)
    {
        if (IsCloudOnly(entry.Attributes)) return 0;
        var size = Math.Max(0, compressedSize ?? entry.Length);
        if (clusterSize <= 0) return size;
        // Rounded up, so a 1-byte file on 4 KB clusters takes 4 KB, as Explorer's "size on disk" says.
        return (size + clusterSize - 1) / clusterSize * clusterSize;
    }
}
