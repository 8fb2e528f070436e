namespace Dralarix.Core.Enums;

/// <summary>مقاس الفاتورة المطبوعة الحرارية.</summary>
public enum ReceiptPaperSize
{
    /// <summary>
    /// The paper width in millimetres is in the member name.
    /// </summary>
    Mm68,

    Mm76
}
