/*
 * Turns enum values bound in the UI into display labels by passing each recognized enum type to
 * the matching EnumLabels.ToLabel overload. Conversion runs one way only.
 */
using System.Globalization;
using System.Windows.Data;
using Dralarix.Core.Enums;

namespace Dralarix.WPF.Converters;

/// <summary>
/// Converts enums into display labels.
/// </summary>
public class EnumLabelConverter : IValueConverter
{
    /// <summary>
    /// The runtime type picks the overload. Any other value falls back to its ToString, and null
    /// becomes an empty string, so the binding never receives null.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value switch
        {
            DeviceStatus status => EnumLabels.ToLabel(status),
            MovementType movement => EnumLabels.ToLabel(movement),
            PaymentType payment => EnumLabels.ToLabel(payment),
            ItemType itemType => EnumLabels.ToLabel(itemType),
            SupplierTransactionType transaction => EnumLabels.ToLabel(transaction),
            AuditAction action => EnumLabels.ToLabel(action),
            PurchaseOrderStatus poStatus => EnumLabels.ToLabel(poStatus),
            DevicePlatform platform => EnumLabels.ToLabel(platform),
            PaymentMethod method => EnumLabels.ToLabel(method),
            _ => value?.ToString() ?? string.Empty,
        };

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
