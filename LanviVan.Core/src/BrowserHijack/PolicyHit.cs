namespace LanviVan.Core.BrowserHijack;

/// <summary>The kind of setting a browser policy lays down.</summary>
public enum PolicyKind
{
    /// <summary>Extensions the browser installs on its own.</summary>
    ForcedExtensions,
    /// <summary>A default search whose address it supplies.</summary>
    SearchEngine,
    /// <summary>A home-page override.</summary>
    Homepage,
    /// <summary>Pages opened when the browser starts.</summary>
    StartupPages,
    /// <summary>The page a new tab opens first.</summary>
    NewTabPage,
    /// <summary>Where the browser connects to get anywhere.</summary>
    Proxy,
    /// <summary>The secure name service the browser uses under its own rule.</summary>
    SecureDns,
}

/// <summary>One setting a browser will apply without being asked.</summary>
public sealed record PolicyHit(
    PolicyKind Kind,
    IReadOnlyList<string> Names,
    IReadOnlyList<string> Shown,
    bool FromStore = false)
{
    /// <summary>What the setting is, in words for a report.</summary>
    public string What => Kind switch
    {
        PolicyKind.ForcedExtensions => Shown.Count == 1 ? "extension" : $"{Shown.Count} extensions",
        PolicyKind.SearchEngine => "search engine",
        PolicyKind.Homepage => "home page",
        PolicyKind.StartupPages => "start-up pages",
        PolicyKind.NewTabPage => "new tab page",
        PolicyKind.Proxy => "proxy",
        _ => "secure DNS server",
    };
}
