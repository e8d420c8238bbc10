namespace LanviVan.Core.BrowserHijack;

/// <summary>Why a hosts-file entry matters, judged by the name it gives an address for.</summary>
public enum HostsConcern
{
    /// <summary>An ordinary entry that names none of the known sites.</summary>
    None,

    /// <summary>Names a security company's site, where a cleaner would be downloaded from.</summary>
    SecuritySite,

    /// <summary>Names a site Windows or Microsoft Defender updates from.</summary>
    UpdateSite,

    /// <summary>Names a search engine, the usual way a fake search page takes its place.</summary>
    SearchSite,
}
