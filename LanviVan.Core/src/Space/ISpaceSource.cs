namespace LanviVan.Core.Space;

/// <summary>
/// What came of listing one folder.
/// </summary>
public enum SpaceListStatus
{
    /// <summary>Every entry was read.</summary>
    Ok,

    /// <summary>The folder was no longer there; it keeps zero figures and is not called unreadable.</summary>
    Gone,

    /// <summary>Windows refused to let the folder be opened.</summary>
    Denied,

    /// <summary>Reading the folder failed in some other way.</summary>
    Failed,
}

/// <summary>
/// The platform's folder reader that <see cref="SpaceScanner"/> walks a tree with.
/// </summary>
/// <remarks>
/// <see cref="List"/> is called from several workers at once, so an implementation keeps no
/// state of its own between calls.
/// </remarks>
public interface ISpaceSource
{
    /// <summary>
    /// Appends the entries directly inside <paramref name="folder"/> to <paramref name="entries"/>,
    /// without following reparse points, each with its raw attributes, reparse tag and length.
    /// </summary>
    /// <param name="folder">The full path of the folder.</param>
    /// <param name="entries">The buffer to append to; the scanner clears it first.</param>
    /// <returns>Whether the folder could be read.</returns>
    SpaceListStatus List(string folder, List<SpaceEntry> entries);

    /// <summary>Bytes per cluster of the volume <paramref name="rootPath"/> is on; zero or less when unknown.</summary>
    /// <param name="rootPath">The folder being scanned.</param>
    long ClusterSize(string rootPath);

    /// <summary>
    /// What a compressed or sparse file really takes on disk, or null when that cannot be said.
    /// </summary>
    /// <remarks>Never called for files that are only in the cloud, so it must not fetch anything back.</remarks>
    /// <param name="path">The file's full path.</param>
    long? CompressedSize(string path);
}
