namespace LanviVan.Core.Space;

/// <summary>
/// What the space map shows after a scan: the tree, the drive's own figures, the areas Windows
/// keeps for itself and the same answer by kind of file.
/// </summary>
public sealed class SpaceReport
{
    /// <summary>The scan the report is built on.</summary>
    public required SpaceScan Scan { get; init; }

    /// <summary>When the scan finished.</summary>
    public DateTimeOffset ScannedAt { get; init; }

    /// <summary>The drive scanned, or null when it could not be read.</summary>
    public SpaceDrive? Volume { get; init; }

    /// <summary>Whether the scan was of a whole drive rather than a folder on it.</summary>
    public bool IsWholeDrive { get; init; }

    /// <summary>The areas Windows keeps for its own use, biggest first.</summary>
    public IReadOnlyList<KnownArea> Areas { get; init; } = Array.Empty<KnownArea>();

    /// <summary>The files by kind, biggest first.</summary>
    public IReadOnlyList<SpaceTypeGroup> Types { get; init; } = Array.Empty<SpaceTypeGroup>();

    /// <summary>The largest folders anywhere in the tree, not counting the root, largest first.</summary>
    public IReadOnlyList<SpaceNode> LargestFolders { get; init; } = Array.Empty<SpaceNode>();

    /// <summary>
    /// Space the drive says is used but that lies in no folder the scan could read, such as restore
    /// points and the drive's own records. Only a whole-drive scan can say this; a folder never can.
    /// </summary>
    public long UnseenBytes => IsWholeDrive && Volume is { } drive
        ? Math.Max(0, drive.UsedBytes - Scan.Root.Allocated)
        : 0;

    /// <summary>The area this folder was found as, or null when it belongs to none.</summary>
    /// <param name="node">A folder of this report's tree; matched by reference, not by name.</param>
    public KnownArea? AreaFor(SpaceNode node)
        => Areas.FirstOrDefault(a => a.Nodes.Any(n => ReferenceEquals(n, node)));
}
