namespace LanviVan.Core.Platform;

/// <summary>Where a file's signature lives.</summary>
public enum SignatureSource
{
    /// <summary>No signature was found.</summary>
    None,

    /// <summary>The file's own Authenticode signature.</summary>
    Embedded,

    /// <summary>Signed through a Windows catalog file.</summary>
    Catalog,
}
