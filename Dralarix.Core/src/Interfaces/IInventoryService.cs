/*
 * Declares inventory operations: saving an item with optional compatible model ids and an optional
 * supplier payment, deleting an item, and moving a quantity to waste with a reason.
 */
using Dralarix.Core.Entities;

namespace Dralarix.Core.Interfaces;

public interface IInventoryService
{
    Task<InventoryItem> SaveItemAsync(InventoryItem item, string userName, IReadOnlyCollection<int>? compatibleModelIds = null, decimal? paidToSupplier = null, CancellationToken cancellationToken = default);

    /// <summary>حذف بند.</summary>
    Task DeleteItemAsync(int itemId, CancellationToken cancellationToken = default);

    /// <summary>نقل كمية إلى الهدر.</summary>
    Task TransferToWasteAsync(int itemId, int quantity, string reason, string userName, CancellationToken cancellationToken = default);
}
