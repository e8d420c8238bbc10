using System.Windows;
using Microsoft.Win32;

namespace LanviVan.App.Services;

/// <summary>
/// Puts the light or dark colours on the running window, and keeps following Windows while the
/// choice is <see cref="ThemeMode.System"/>.
/// </summary>
/// <remarks>
/// The two sets live in <c>Themes/Light.xaml</c> and <c>Themes/Dark.xaml</c> under the same keys;
/// the views use them as dynamic resources, so swapping the merged dictionary recolours every
/// open view at once.
/// </remarks>
public sealed class ThemeService
{
    private static readonly Uri LightSource = new("/LanviVan;component/src/Themes/Light.xaml", UriKind.Relative);
    private static readonly Uri DarkSource = new("/LanviVan;component/src/Themes/Dark.xaml", UriKind.Relative);

    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private const string AppsUseLightTheme = "AppsUseLightTheme";

    private ThemeMode _mode = ThemeMode.System;
    private bool _following;

    /// <summary>Puts the chosen look on the window now.</summary>
    public void Apply(ThemeMode mode)
    {
        _mode = mode;

        // Windows' own setting can change while the program is open; only the System choice
        // listens, and the handler is attached once.
        if (mode == ThemeMode.System && !_following)
        {
            SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
            _following = true;
        }

        Swap(mode switch
        {
            ThemeMode.Dark => true,
            ThemeMode.Light => false,
            _ => WindowsUsesDarkApps(),
        });
    }

    private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        // Light and dark mode arrive as a General change. The event is raised on another thread,
        // and resources belong to the window's thread.
        if (_mode != ThemeMode.System || e.Category != UserPreferenceCategory.General)
        {
            return;
        }

        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            if (_mode == ThemeMode.System)
            {
                Swap(WindowsUsesDarkApps());
            }
        });
    }

    /// <summary>
    /// Whether Windows is set to dark mode for apps. A missing value means the light default.
    /// </summary>
    private static bool WindowsUsesDarkApps()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            return key?.GetValue(AppsUseLightTheme) is int light && light == 0;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    private void Swap(bool dark)
    {
        var resources = Application.Current?.Resources;
        if (resources is null)
        {
            return;
        }

        var wanted = dark ? DarkSource : LightSource;
        var merged = resources.MergedDictionaries;
        var current = merged.FirstOrDefault(d => d.Source is { } source
            && (source.OriginalString == LightSource.OriginalString || source.OriginalString == DarkSource.OriginalString));

        if (current?.Source?.OriginalString == wanted.OriginalString)
        {
            return;
        }

        var next = new ResourceDictionary { Source = wanted };
        if (current is null)
        {
            merged.Add(next);
        }
        else
        {
            // Replaced in place so it keeps its position among the merged dictionaries.
            merged[merged.IndexOf(current)] = next;
        }
    }
}
