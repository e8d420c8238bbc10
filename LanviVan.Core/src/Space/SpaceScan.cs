using System.IO.Enumeration;

namespace LanviVan.Core.Space;

/// <summary>
/// A finished scan: the folder tree with its sizes and what was gathered along the way.
/// </summary>
/// <remarks>Built only by <see cref="SpaceScanner"/>.</remarks>
public sealed class SpaceScan
{
    /// <summary>The scanned folder, with everything under it.</summary>
    public required SpaceNode Root { get; init; }

    /// <summary>The scanned folder's normalized path: a drive root keeps its trailing separator.</summary>
    public required string RootPath { get; init; }

    /// <summary>Bytes per cluster the sizes on disk were rounded to; zero when the volume would not say.</summary>
    public long ClusterSize { get; init; }

    /// <summary>Junctions, symbolic links and mounted drives met and not followed.</summary>
    public long Links { get; init; }

    /// <summary>Files that are only in the cloud.</summary>
    public long CloudOnlyFiles { get; init; }

    /// <summary>The size those files would take if downloaded.</summary>
    public long CloudOnlyLogical { get; init; }

    /// <summary>Folders that are only in the cloud, which were not opened.</summary>
    public long CloudOnlyFolders { get; init; }

    /// <summary>The largest files, largest first.</summary>
    public IReadOnlyList<SpaceFile> LargestFiles { get; init; } = Array.Empty<SpaceFile>();

    /// <summary>Every extension met, largest first.</summary>
    public IReadOnlyList<SpaceExtension> Extensions { get; init; } = Array.Empty<SpaceExtension>();

    /// <summary>The files asked for in <see cref="SpaceScanOptions.WatchFiles"/> that the scan met, by full path.</summary>
    public IReadOnlyDictionary<string, SpaceFile> WatchedFiles { get; init; } =
        new Dictionary<string, SpaceFile>(StringComparer.OrdinalIgnoreCase);

    /// <summary>How long the scan took.</summary>
    public TimeSpan Elapsed { get; init; }

    /// <summary>Every file counted.</summary>
    public long Files => Root.Files;

    /// <summary>Every folder under the root.</summary>
    public long Folders => Root.Folders;

    /// <summary>Folders that could not be read.</summary>
    public long UnreadableFolders => Root.UnreadableFolders;

    private static readonly char[] Separators = [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar];

    /// <summary>
    /// Every folder in the tree whose path matches <paramref name="pattern"/>, compared without
    /// regard to case one folder name at a time; a <c>*</c> stands for any one folder name, as in
    /// <c>C:\Users\*\AppData\Local\Temp</c>.
    /// </summary>
    /// <param name="pattern">A full path under <see cref="RootPath"/>, possibly with <c>*</c> names.</param>
    /// <returns>The matching folders; empty when the pattern lies outside the scan or names nothing in it.</returns>
    public IReadOnlyList<SpaceNode> FindAll(string pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern)) return Array.Empty<SpaceNode>();

        var wanted = Path.TrimEndingDirectorySeparator(pattern.Trim());
        if (string.Equals(wanted, Path.TrimEndingDirectorySeparator(RootPath), StringComparison.OrdinalIgnoreCase))
            return [Root];

        // A drive root already ends with its separator, so it is the whole prefix; any other
        // folder needs one added, so "C:\Data" does not take in "C:\Database".
        var prefix = Path.EndsInDirectorySeparator(RootPath) ? RootPath : RootPath + Path.DirectorySeparatorChar;
        if (!wanted.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return Array.Empty<SpaceNode>();

        var segments = wanted[prefix.Length..].Split(Separators, StringSplitOptions.RemoveEmptyEntries);
        List<SpaceNode> level = [Root];
        foreach (var segment in segments)
        {
            var next = new List<SpaceNode>();
            // Links and cloud-only folders have no children, so nothing is found beneath them.
            foreach (var node in level)
                foreach (var child in node.Children)
                    if (FileSystemName.MatchesSimpleExpression(segment, child.Name, ignoreCase: true))
                        next.Add(child);
            if (next.Count == 0) return Array.Empty<SpaceNode>();
            level = next;
        }
        return level;
    }
}
