using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Dralarix.Core.Enums;

namespace Dralarix.WPF.Converters;

/// <summary>
/// Maps a device status or a resource key to the brush of that name,
/// falling back to gray.
/// </summary>
public class ResourceBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Statuses map to "Status.<name>" keys, so renaming a DeviceStatus member needs a matching
        // brush resource.
        string? key = value switch
        {
            DeviceStatus status => $"Status.{status}",
            string text => text,
            _ => null,
        };

        // A missing resource, or one that is not a Brush, falls back to gray.
        return key is not null && Application.Current.TryFindResource(key) is Brush brush
            ? brush
            : Brushes.Gray;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
