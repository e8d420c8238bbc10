namespace LanviVan.Core.Platform;

/// <summary>
/// One place <see cref="CleanupScanner"/> looks for things to remove.
/// </summary>
/// <param name="Label">What the place is called in the change description.</param>
/// <param name="Path">The folder.</param>
public sealed record CleanupLocation(string Label, string Path)
{
    /// <summary>
    /// File name patterns to remove; null removes everything. With patterns set the folder itself always stays.
    /// </summary>
    public IReadOnlyList<string>? FileNamePatterns { get; init; }

    /// <summary>How old, in hours, a file must be before it goes; zero or less means no age limit.</summary>
    public int MinimumAgeHours { get; init; }

    /// <summary>Whether the folder itself is removed once empty (only when no patterns are set).</summary>
    public bool DeleteRootItself { get; init; }

    /// <summary>Added to the change description when set.</summary>
    public string? Note { get; init; }
}
