using Dralarix.Core.Entities;

namespace Dralarix.Core.Interfaces;

/// <summary>
/// يراقب المخزون ويطلق حدث <see cref="LowStockDetected"/> عند انخفاض الرصيد.
/// </summary>
public interface IStockMonitor
{
    /// <summary>
    /// Alerts arrive as a read-only list, so one check can report several items at once.
    /// </summary>
    event EventHandler<IReadOnlyList<LowStockAlert>>? LowStockDetected;

    /// <summary>طلب فحص فوري للمخزون.</summary>
    void RequestCheck();
}
