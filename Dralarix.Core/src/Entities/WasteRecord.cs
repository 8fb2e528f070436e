/*
 * Logs items written off from stock with a unit cost and reason; TotalLoss is quantity times cost,
 * so 3 at 4 loses 12.
 */
namespace Dralarix.Core.Entities;

public class WasteRecord
{
    public int Id { get; set; }
    public int ItemId { get; set; }
    public int Quantity { get; set; }
    public decimal CostPrice { get; set; }
    public DateTime WasteDate { get; set; } = DateTime.Now;
    public string? Reason { get; set; }
    public string? LoggedBy { get; set; }

    public InventoryItem Item { get; set; } = null!;

    public decimal TotalLoss => Quantity * CostPrice;
}
