/*
 * Carries an item's name, current and minimum quantity, and a purchase order id.
 */
namespace Dralarix.Core.Interfaces
{
    public record LowStockAlert(string ItemName, int Quantity, int MinQuantity, int PurchaseOrderId);
}
