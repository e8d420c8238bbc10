using LanviVan.Core.Abstractions;

namespace LanviVan.Core.Space;

/// <summary>
/// One kind of data under disk space, as shown on screen: its name, an explanation, the file count,
/// the allocated and logical sizes, and the extensions it holds.
/// </summary>
public sealed record SpaceTypeGroup(
    SpaceFileGroup Group,
    string Name,
    string Explanation,
    long Files,
    long Allocated,
    long Logical,
    IReadOnlyList<SpaceExtension> Extensions);
