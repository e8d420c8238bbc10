using System.IO;

namespace LanviVan.Core.Space;

/// <summary>
/// One entry a folder holds, as read by a platform's lister: its bare name, what it is, and its size.
/// </summary>
/// <remarks>
/// The size is the file's own length, which is what Explorer calls "size" and which is already
/// known for every entry while the folder is being read. What goes down on disk, which is what
/// Explorer calls "size on disk", is a cluster multiple and is worked out afterwards with the
/// platform's <see cref="ISpaceSource.ClusterSize"/> and
/// <see cref="ISpaceSource.CompressedSize"/>.
/// </remarks>
/// <param name="Name">The bare name, never a path; the scanner joins it onto its parent's path.</param>
/// <param name="Attributes">What the entry is, before anything has been followed; see
/// <see cref="FileAttributes"/>.</param>
/// <param name="ReparseTag">The reparse point's tag when one has one; zero when it has none.</param>
/// <param name="Length">Logical size in bytes.</param>
public readonly record struct SpaceEntry(string Name, FileAttributes Attributes, uint ReparseTag, long Length)
{
    /// <summary>Whether the entry is a folder of its own, rather than a file.</summary>
    public bool IsDirectory => (Attributes & FileAttributes.Directory) != 0;

    /// <summary>
    /// Whether the entry carries the reparse-point attribute.
    /// </summary>
    public bool IsReparsePoint => (Attributes & FileAttributes.ReparsePoint) != 0;
}
