namespace LanviVan.App.Services;

/// <summary>
/// The Windows Settings pages this program may open, and how to reach each one by hand when the
/// desktop cannot open it.
/// </summary>
/// <remarks>
/// An address reaches the desktop's shell as it is, so only the pages the program's own findings
/// and buttons link to are let through: an exact page name, with nothing after it.
/// </remarks>
public static class SettingsPages
{
    private const string Scheme = "ms-settings:";

    /// <summary>Every page the program links to, with the way there in the Settings app.</summary>
    private static readonly Dictionary<string, string> Pages = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ms-settings:"] = "Open Settings from the Start menu.",
        ["ms-settings:about"] = "Open Settings, then System, then About.",
        ["ms-settings:activation"] = "Open Settings, then System, then Activation.",
        ["ms-settings:appsfeatures"] = "Open Settings, then Apps, then Installed apps.",
        ["ms-settings:display-advanced"] = "Open Settings, then System, then Display, then Advanced display.",
        ["ms-settings:network-proxy"] = "Open Settings, then Network & internet, then Proxy.",
        ["ms-settings:powersleep"] = "Open Settings, then System, then Power.",
        ["ms-settings:recovery"] = "Open Settings, then System, then Recovery.",
        ["ms-settings:windowsupdate"] = "Open Settings, then Windows Update.",
        ["ms-settings:windowsupdate-action"] = "Open Settings, then Windows Update, then Check for updates.",
        ["ms-settings:windowsupdate-history"] = "Open Settings, then Windows Update, then Update history.",
        ["ms-settings:windowsupdate-optionalupdates"] = "Open Settings, then Windows Update, then Advanced options, then Optional updates.",
    };

    /// <summary>True when the address is one of the pages above, exactly.</summary>
    public static bool IsAllowed(string? uri) => uri is not null && Pages.ContainsKey(uri.Trim());

    /// <summary>How to get to the page by hand; a general line for a page not on the list.</summary>
    public static string Directions(string? uri) =>
        uri is not null && Pages.TryGetValue(uri.Trim(), out var way)
            ? way
            : "Open Settings from the Start menu.";
}
