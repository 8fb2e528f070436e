using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Dralarix.WPF.Converters;

/// <summary>
/// Shows an element when the count is greater than zero; with the Inverse
/// parameter, shows it when the count is zero.
/// </summary>
public class CountToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only an int above zero counts; null, other numeric types or a negative value are treated
        // as zero.
        var visible = value is int count && count > 0;
        // The parameter must be exactly "Inverse", matching case.
        if (parameter as string == "Inverse")
        {
            visible = !visible;
        }

        return visible ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
