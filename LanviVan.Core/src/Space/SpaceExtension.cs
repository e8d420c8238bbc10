namespace LanviVan.Core.Space;

/// <summary>Every file of one extension in a scan, added up.</summary>
/// <param name="Extension">Lower case, without the dot; empty for files with no extension.</param>
/// <param name="Files">How many files have it.</param>
/// <param name="Allocated">Bytes they take on disk.</param>
/// <param name="Logical">Their size.</param>
public sealed record SpaceExtension(string Extension, long Files, long Allocated, long Logical);
