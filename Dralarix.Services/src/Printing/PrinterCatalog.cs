using System.Printing;
using Dralarix.Core.Interfaces;

namespace Dralarix.Services.Printing;

/// <summary>
/// الطابعات المثبتة: the local and connected print queues, by the full name PrintHelper finds them by.
/// </summary>
public class PrinterCatalog : IPrinterCatalog
{
    public IReadOnlyList<string> GetInstalledPrinters()
    {
        using var server = new LocalPrintServer();
        using var queues = server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections });
        var names = new List<string>();
        foreach (var queue in queues)
            using (queue)
                names.Add(queue.FullName);
        return names;
    }
}
