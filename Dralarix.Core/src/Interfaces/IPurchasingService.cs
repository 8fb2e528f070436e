/*
 * Declares the purchase-order workflow. Drafting for low stock produces orders and returns alerts.
 * Orders can then be listed, have their status or line quantities changed, be deleted through the
 * draft-deletion call, or be received through a request that carries the acting user's name.
 */
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Models;

namespace Dralarix.Core.Interfaces;

public interface IPurchasingService
{
    /// <summary>
    /// إنشاء مسودات أوامر شراء للبنود منخفضة المخزون، ويرجع التنبيهات.
    /// </summary>
    Task<IReadOnlyList<LowStockAlert>> DraftForLowStockAsync(string userName, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PurchaseOrder>> GetOrdersAsync(CancellationToken cancellationToken = default);
    Task SetStatusAsync(int purchaseOrderId, PurchaseOrderStatus status, CancellationToken cancellationToken = default);
    Task UpdateLineQuantityAsync(int lineId, int quantity, CancellationToken cancellationToken = default);
    Task DeleteDraftAsync(int purchaseOrderId, CancellationToken cancellationToken = default);
    Task ReceiveOrderAsync(ReceiveOrderRequest request, string userName, CancellationToken cancellationToken = default);
}
