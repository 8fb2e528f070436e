namespace Dralarix.Core.Enums;

public enum ReceiptPaperSize
{
    A5 = 0,
    /// <summary>
    /// Receipt printout size choice.
    /// </summary>
    Thermal80 = 1
}
