namespace LanviVan.Core.BrowserHijack;

/// <summary>The start-page facts read out of one browser profile - the default search engine,
/// the homepage and the pages opened at startup.</summary>
public sealed record StartSettings(
    string? SearchName,             // default_search_provider_data.template_url_data.short_name
    string? SearchUrl,              // default_search_provider_data.template_url_data.url
    string? Homepage,               // homepage
    bool HomepageIsNewTab,          // homepage_is_newtabpage
    bool StartupOpensPages,         // session.restore_on_startup == 4 (open specific pages)
    IReadOnlyList<string> StartupPages)  // session.startup_urls
{
    /// <summary>
    /// Matches what reading nothing yields: no search, homepage is the new-tab page, startup opens
    /// nothing.
    /// </summary>
    public static readonly StartSettings Empty = new(null, null, null, true, false, []);
}
