using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Dralarix.Core.Entities;

namespace Dralarix.WPF.Converters;

/// <summary>
/// Base for the two "does the current user have this permission" converters.
/// Bind the AppUser and pass the permission key as the converter parameter
/// (single) or as the second binding (multi).
/// </summary>
public abstract class PermissionConverterBase : IValueConverter, IMultiValueConverter
{
    /// <summary>The shape each subclass produces from a granted/denied result.</summary>
    protected abstract object ToResult(bool granted);

    /// <summary>
    /// Grants only when the bound value is an AppUser; null or another type is denied.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => ToResult(IsGranted(value, parameter as string));

    /// <summary>
    /// A second binding that is missing or not a string falls back to the converter parameter, so
    /// the key can be static or bound. With no values at all, the result is denied.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        => ToResult(IsGranted(values.ElementAtOrDefault(0), values.ElementAtOrDefault(1) as string ?? parameter as string));

    /// <summary>
    /// A null permission is passed through to Has, which decides what it means.
    /// </summary>
    private static bool IsGranted(object? user, string? permission)
        => user is AppUser appUser && appUser.Has(permission);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;

    /// <summary>
    /// Converting back from a multi-binding is unsupported and throws; only use these converters
    /// one way.
    /// </summary>
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Visible when the user has the permission, Collapsed otherwise.
/// </summary>
public class PermissionToVisibilityConverter : PermissionConverterBase
{
    protected override object ToResult(bool granted)
        => granted ? Visibility.Visible : Visibility.Collapsed;
}

/// <summary>
/// True when the user has the permission, false otherwise.
/// </summary>
public class PermissionToBooleanConverter : PermissionConverterBase
{
    protected override object ToResult(bool granted) => granted;
}
