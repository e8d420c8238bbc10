namespace LanviVan.Core;

/// <summary>
/// The product's name as people see it: in crash reports, dialog titles and messages.
/// </summary>
public static class AppInfo
{
    /// <summary>The product name, the first of the names a published build may carry.</summary>
    public static string Name => Updating.UpdateService.AcceptedProductNames[0];

    /// <summary>The name shown in window and dialog titles.</summary>
    public static string DisplayName => Name;
}
