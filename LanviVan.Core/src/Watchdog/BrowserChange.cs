namespace LanviVan.Core.Watchdog;

/// <summary>What kind of browser setting a <see cref="BrowserFact" /> records.</summary>
public enum BrowserChange
{
    /// <summary>A browser's default search engine.</summary>
    SearchEngine,

    /// <summary>The home page and the pages a browser opens when it starts.</summary>
    StartPages,

    /// <summary>A setting forced on a browser through its policies.</summary>
    ForcedPolicy,

    /// <summary>The signed-in user's proxy.</summary>
    Proxy,

    /// <summary>The machine's WinHTTP proxy, which Windows services use.</summary>
    ServiceProxy,

    /// <summary>One line of the hosts file that sends a site somewhere else.</summary>
    HostsEntry,

    /// <summary>Windows told to read its hosts file from another folder.</summary>
    HostsMoved,
}
