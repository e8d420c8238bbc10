using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace LanviVan.UI;

/// <summary>
/// Shows an element when its value is "there": true, a non-empty text, a non-empty list, or any
/// other object that is not null. <see cref="Invert"/> shows it when the value is not there.
/// </summary>
public sealed class VisibilityConverter : IValueConverter
{
    /// <summary>Shows the element when the value is absent instead.</summary>
    public bool Invert { get; set; }

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var present = value switch
        {
            null => false,
            bool flag => flag,
            string text => !string.IsNullOrWhiteSpace(text),
            int count => count != 0,
            ICollection list => list.Count > 0,
            _ => true,
        };

        return present != Invert ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is Visibility visibility ? (visibility == Visibility.Visible) != Invert : Binding.DoNothing;
}
