namespace LanviVan.Core.BrowserHijack;

/// <summary>What a profile's default search address was judged to be by <see cref="StartPages.JudgeSearch"/>.</summary>
public enum SearchVerdict
{
    /// <summary>Nothing pinned, or the browser's own page: the browser's own engine applies.</summary>
    BrowserDefault,

    /// <summary>A search engine people know, reached directly.</summary>
    Familiar,

    /// <summary>A known engine reached through a partner feed, the way bundled toolbars earn from searches.</summary>
    PartnerFeed,

    /// <summary>An address that is no search engine this check knows.</summary>
    Unfamiliar,
}
