using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Dralarix.WPF.Converters;

/// <summary>
/// Shows an element when the text is non-empty; hides it when the text is blank.
/// Uses Collapsed so the container takes no space when there is nothing to show.
/// </summary>
public class TextToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Any value that is not a string is treated as blank and collapses the element.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => string.IsNullOrWhiteSpace(value as string) ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
