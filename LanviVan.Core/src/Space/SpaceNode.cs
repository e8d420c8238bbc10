namespace LanviVan.Core.Space;

/// <summary>What a folder in the scanned tree is.</summary>
public enum SpaceNodeKind
{
    /// <summary>An ordinary folder that was read.</summary>
    Folder,

    /// <summary>A junction, symbolic link or mounted drive; never followed, so never counted twice.</summary>
    Link,

    /// <summary>A folder whose contents are only online; never opened, so nothing is fetched back.</summary>
    CloudOnly,

    /// <summary>The App's name for <see cref="Link"/>.</summary>
    Junction = Link,
}

/// <summary>
/// One folder of a scan, with what it holds of its own and what it holds with everything under it.
/// </summary>
/// <remarks>
/// A class rather than a record: the pages keep nodes in sets and dictionaries, so two folders with
/// the same figures must stay two keys. Only <see cref="SpaceScanner"/> writes the figures.
/// </remarks>
public sealed class SpaceNode
{
    /// <summary>Creates a folder under <paramref name="parent"/>, or the root when there is none.</summary>
    /// <param name="name">The folder's bare name; for the root, the normalized root path.</param>
    /// <param name="parent">The folder it is in; null for the root.</param>
    public SpaceNode(string name, SpaceNode? parent)
    {
        Name = name;
        Parent = parent;
    }

    /// <summary>The bare name, or the whole path for the root.</summary>
    public string Name { get; }

    /// <summary>The folder this one is in; null for the root.</summary>
    public SpaceNode? Parent { get; }

    /// <summary>
    /// The folder's full path, built from its parents when asked, so a tree of a million folders
    /// does not hold a million paths.
    /// </summary>
    public string FullPath => Parent is null ? Name : SpaceRules.Join(Parent.FullPath, Name);

    /// <summary>What the folder is.</summary>
    public SpaceNodeKind Kind { get; internal set; }

    /// <summary>The folder could not be listed, so nothing in it is counted.</summary>
    public bool CouldNotRead { get; internal set; }

    /// <summary>Files directly inside the folder.</summary>
    public long OwnFiles { get; internal set; }

    /// <summary>Bytes on disk of the files directly inside the folder.</summary>
    public long OwnAllocated { get; internal set; }

    /// <summary>Size of the files directly inside the folder.</summary>
    public long OwnLogical { get; internal set; }

    /// <summary>Files in the folder and everything under it.</summary>
    public long Files { get; internal set; }

    /// <summary>Bytes on disk of the folder and everything under it.</summary>
    public long Allocated { get; internal set; }

    /// <summary>Size of the folder and everything under it.</summary>
    public long Logical { get; internal set; }

    /// <summary>Every folder under this one, not counting itself.</summary>
    public long Folders { get; internal set; }

    /// <summary>Folders at or under this one that could not be read.</summary>
    public long UnreadableFolders { get; internal set; }

    /// <summary>The subfolders as the scanner collected them; null when there are none.</summary>
    internal List<SpaceNode>? ChildList { get; set; }

    /// <summary>The subfolders, largest first once the scan has finished.</summary>
    public IReadOnlyList<SpaceNode> Children => (IReadOnlyList<SpaceNode>?)ChildList ?? Array.Empty<SpaceNode>();
}
