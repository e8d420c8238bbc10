using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace LanviVan.UI;

/// <summary>
/// Turns an icon key such as "Icon.Warning", as the view models name their icons, into the
/// geometry the application's resources hold under that key, for <c>IconView.Data</c>.
/// </summary>
public sealed class IconKeyConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // An unknown or missing key draws nothing rather than failing the binding.
        return value is string key && key.Length > 0
            ? Application.Current?.TryFindResource(key) as Geometry
            : null;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}
