namespace LanviVan.Core.Space;

/// <summary>One file the scan kept: among the largest, or one it was asked to watch.</summary>
/// <param name="Path">The file's full path.</param>
/// <param name="Allocated">Bytes it takes on disk.</param>
/// <param name="Logical">Its own size.</param>
public sealed record SpaceFile(string Path, long Allocated, long Logical)
{
    /// <summary>The file name without its folder.</summary>
    public string Name => System.IO.Path.GetFileName(Path);

    /// <summary>The folder the file is in.</summary>
    public string Folder => System.IO.Path.GetDirectoryName(Path) ?? "";
}
