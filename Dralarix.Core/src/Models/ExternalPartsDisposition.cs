namespace Dralarix.Core.Models;

/// <summary>مصير القطع الخارجية عند حذف جهاز.</summary>
public enum ExternalPartsDisposition
{
    /// <summary>
    /// Choices for external parts when their device is deleted.
    /// </summary>
    ReturnedToSupplier,
    AddedToStock,
    WrittenOff,
}
