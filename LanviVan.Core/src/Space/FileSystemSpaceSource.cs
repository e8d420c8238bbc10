using System.IO.Enumeration;
using System.Runtime.InteropServices;
using LanviVan.Core.Platform;

namespace LanviVan.Core.Space;

/// <summary>
/// Reads real folders for <see cref="SpaceScanner"/> through System.IO, asking Windows itself only
/// for what System.IO cannot say: the cluster size and the size of compressed files.
/// </summary>
/// <remarks>
/// Each entry is read from the folder listing without opening the file, so a large tree costs one
/// listing per folder. Nothing is kept between calls, so several workers may list at once.
/// </remarks>
public sealed class FileSystemSpaceSource : ISpaceSource
{
    /// <summary>IO_REPARSE_TAG_MOUNT_POINT: junctions and mounted drives.</summary>
    internal const uint MountPointTag = 0xA0000003;

    /// <summary>IO_REPARSE_TAG_SYMLINK: symbolic links.</summary>
    internal const uint SymbolicLinkTag = 0xA000000C;

    /// <summary>
    /// Hidden and system entries are listed as well, since they take room like any other; the
    /// defaults would skip them, and with them hiberfil.sys and the page file.
    /// </summary>
    private static readonly EnumerationOptions Everything = new()
    {
        AttributesToSkip = 0,
        IgnoreInaccessible = false,
        RecurseSubdirectories = false,
        ReturnSpecialDirectories = false,
    };

    /// <inheritdoc/>
    public SpaceListStatus List(string folder, List<SpaceEntry> entries)
    {
        try
        {
            var listing = new FileSystemEnumerable<SpaceEntry>(folder, ToEntry, Everything);
            foreach (var entry in listing) entries.Add(entry);
            return SpaceListStatus.Ok;
        }
        catch (Exception ex) when (ex is DirectoryNotFoundException or FileNotFoundException)
        {
            // Deleted between its parent's listing and its own.
            return SpaceListStatus.Gone;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
        {
            return SpaceListStatus.Denied;
        }
        catch (IOException)
        {
            return SpaceListStatus.Failed;
        }
    }

    /// <summary>
    /// One listed entry as the scanner wants it. System.IO does not hand over the reparse tag, so
    /// for a reparse point that is not a cloud file the link target is asked for: one that has a
    /// target is a junction or symbolic link (a name surrogate), and any other reparse point,
    /// such as a deduplicated file, gets no tag and is counted like an ordinary entry.
    /// </summary>
    private static SpaceEntry ToEntry(ref FileSystemEntry entry)
    {
        var attributes = entry.Attributes;
        var isDirectory = entry.IsDirectory;
        uint tag = 0;
        if ((attributes & FileAttributes.ReparsePoint) != 0 && !SpaceRules.IsCloudOnly(attributes)
            && !SpaceRules.IsCloudOnlyFolder(new SpaceEntry("", attributes, 0, 0)))
        {
            try
            {
                if (entry.ToFileSystemInfo().LinkTarget is not null)
                    tag = isDirectory ? MountPointTag : SymbolicLinkTag;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A link that cannot be read stays untagged.
            }
        }
        return new SpaceEntry(entry.FileName.ToString(), attributes, tag, isDirectory ? 0 : entry.Length);
    }

    /// <inheritdoc/>
    public long ClusterSize(string rootPath)
    {
        // Only Windows is asked; elsewhere the size is unknown and lengths stand as sizes on disk.
        if (!OperatingSystem.IsWindows()) return 0;
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(rootPath));
            if (string.IsNullOrEmpty(root)) return 0;
            // GetDiskFreeSpace wants the root with its trailing separator, "\\server\share\" too.
            if (!Path.EndsInDirectorySeparator(root)) root += Path.DirectorySeparatorChar;
            return GetDiskFreeSpaceW(root, out var sectorsPerCluster, out var bytesPerSector, out _, out _)
                ? (long)sectorsPerCluster * bytesPerSector
                : 0;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException)
        {
            return 0;
        }
    }

    /// <inheritdoc/>
    public long? CompressedSize(string path)
    {
        if (!OperatingSystem.IsWindows()) return null;
        // FileSpace hands back the "logical size" given when Windows will not answer; -1 marks that.
        var onDisk = FileSpace.OnDisk(path, -1);
        return onDisk < 0 ? null : onDisk;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetDiskFreeSpaceW(string rootPathName, out uint sectorsPerCluster,
        out uint bytesPerSector, out uint numberOfFreeClusters, out uint totalNumberOfClusters);
}
