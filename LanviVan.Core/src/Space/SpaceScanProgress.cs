namespace LanviVan.Core.Space;

/// <summary>How far a scan has got.</summary>
/// <param name="Files">Files seen so far.</param>
/// <param name="Folders">Folders listed so far.</param>
/// <param name="Bytes">Bytes on disk counted so far.</param>
public sealed record SpaceScanProgress(long Files, long Folders, long Bytes);
