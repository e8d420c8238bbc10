using System.Windows;
using LanviVan.Core.Platform;
using Microsoft.Win32;

namespace LanviVan.App.Services;

/// <summary>
/// Scales every text size and the sidebar in every view to the chosen <see cref="TextSize"/>.
/// </summary>
/// <remarks>
/// The views take their sizes from the <c>FontSize.*</c> and <c>Sidebar.Width</c> resources as
/// dynamic resources, so replacing the values here resizes rows and labels alike on the open
/// window. The arithmetic is Core's <see cref="TextScale"/>, which also reads Windows' own factor
/// for the "Use Windows setting" choice.
/// </remarks>
public sealed class TextScaleService
{
    /// <summary>The designed sizes, at a factor of one.</summary>
    private static readonly (string Key, double Size)[] Designed =
    [
        ("FontSize.Small", 12),
        ("FontSize.Body", 14),
        ("FontSize.Subtitle", 16),
        ("FontSize.Title", 20),
        ("FontSize.Headline", 26),
    ];

    private const string SidebarKey = "Sidebar.Width";
    private const double SidebarDesigned = 220;

    private TextSize _size;

    /// <summary>Puts the chosen size on every view now.</summary>
    public void Apply(TextSize size)
    {
        _size = size;
        var factor = TextScale.Factor(size, WindowsPercent());

        var resources = Application.Current?.Resources;
        if (resources is null)
        {
            return;
        }

        foreach (var (key, designed) in Designed)
        {
            resources[key] = TextScale.Size(designed, factor);
        }

        resources[SidebarKey] = new GridLength(TextScale.SidebarWidth(SidebarDesigned, factor));
    }

    /// <summary>
    /// Applies the same choice again, for when Windows' own text size may have changed while the
    /// program was open.
    /// </summary>
    public void Refresh() => Apply(_size);

    /// <summary>Windows' "Make text bigger" setting, or null when it has never been set.</summary>
    private static int? WindowsPercent()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(TextScale.WindowsKey);
            return key?.GetValue(TextScale.WindowsValue) is int percent ? percent : null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }
}
