namespace LanviVan.App.Services;

/// <summary>
/// The three looks the app can wear.
/// </summary>
public enum ThemeMode
{
    /// <summary>
    /// System follows the operating system's setting. Light and Dark ignore it.
    /// </summary>
    System,
    Light,
    Dark
}
