namespace Dralarix.Core.Enums;

/// <summary>مقاس الفاتورة المطبوعة.</summary>
public enum ReceiptPaperSize
{
    A5 = 0,
    /// <summary>
    /// Receipt printout size choice: the 80 mm thermal roll.
    /// </summary>
    Thermal = 1
}
