namespace LanviVan.Core.Drivers;

/// <summary>
/// One Microsoft Update driver offer.
/// </summary>
public sealed record DriverUpdateInfo
{
    /// <summary>Per-offer identifier. Callers treat it as an opaque key.</summary>
    public required string UpdateId { get; init; }

    /// <summary>Short human title.</summary>
    public required string Title { get; init; }

    /// <summary>Zero or more KB identifiers. Empty when the entry has no published KB.</summary>
    public IReadOnlyList<string> KbArticleIds { get; init; } = [];

    /// <summary>Peak download size in bytes, or <c>null</c> when not reported.</summary>
    public long? MaxDownloadSize { get; init; }

    /// <summary>Microsoft security severity classification if published, or <c>null</c>.</summary>
    public string? MsrcSeverity { get; init; }

    /// <summary><c>true</c> when the catalogue entry is browse-only.</summary>
    public bool BrowseOnly { get; init; }

    /// <summary><c>true</c> when EULA acceptance is recorded for this entry. Defaults to <c>true</c>.</summary>
    public bool EulaAccepted { get; init; } = true;

    /// <summary>Driver class identifier, raw, or <c>null</c>.</summary>
    public string? DriverClass { get; init; }

    /// <summary>Driver hardware ID, or <c>null</c>.</summary>
    public string? DriverHardwareId { get; init; }

    /// <summary>Driver manufacturer, raw, or <c>null</c>.</summary>
    public string? DriverManufacturer { get; init; }

    /// <summary>Driver model, raw, or <c>null</c>.</summary>
    public string? DriverModel { get; init; }

    /// <summary>Driver provider, raw, or <c>null</c>.</summary>
    public string? DriverProvider { get; init; }

    /// <summary>Driver version date, or <c>null</c> when the entry has no date metadata.</summary>
    public DateTime? DriverVerDate { get; init; }
}
