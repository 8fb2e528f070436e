/*
 * Negates a bound boolean in both directions, so it can serve two-way bindings.
 */
using System.Globalization;
using System.Windows.Data;

namespace Dralarix.WPF.Converters;

/// <summary>
/// Flips a boolean value.
/// </summary>
public class InverseBooleanConverter : IValueConverter
{
    /// <summary>
    /// Anything that is not a true bool, including null, converts to true.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => !(value is bool boolean && boolean);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => !(value is bool boolean && boolean);
}
