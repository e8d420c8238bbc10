using System.Collections.Generic;

namespace LanviVan.Core.Platform;

/// <summary>
/// One browser extension installed in a particular profile and browser.
/// </summary>
public sealed record BrowserExtension(
    string Browser,
    string Profile,
    string Id,
    string Name,
    bool Enabled,
    ExtensionSource Source,
    bool AllSites,
    IReadOnlyList<string> Abilities);
