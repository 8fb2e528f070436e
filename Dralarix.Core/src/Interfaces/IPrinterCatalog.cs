namespace Dralarix.Core.Interfaces;

/// <summary>الطابعات المثبتة على الجهاز.</summary>
public interface IPrinterCatalog
{
    /// <summary>
    /// Printer names as reported by the machine; the list may be empty.
    /// </summary>
    IReadOnlyList<string> GetInstalledPrinters();
}
