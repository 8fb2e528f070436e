/*
 * Holds one item ordered on a purchase order with its quantity and unit cost; Total multiplies
 * them, so 4 at 2.5 gives 10.
 */
namespace Dralarix.Core.Entities;

public class PurchaseOrderLine
{
    public int Id { get; set; }
    public int PurchaseOrderId { get; set; }
    public int ItemId { get; set; }
    public int Quantity { get; set; }
    public decimal UnitCost { get; set; }

    public InventoryItem Item { get; set; } = null!;
    public decimal Total => Quantity * UnitCost;
}
