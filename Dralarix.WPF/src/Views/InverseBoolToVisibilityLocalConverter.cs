/*
 * Maps a bool to Visibility in reverse: only a boxed true gives Collapsed, and false, null or any
 * other value gives Visible.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Dralarix.WPF.Views;

public class InverseBoolToVisibilityLocalConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is true ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // One-way only: a binding that writes back to its source throws here.
        throw new NotSupportedException();
    }
}
