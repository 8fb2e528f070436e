/*
 * Logs one stock change for an item by movement type and quantity, optionally tied to a repair
 * order, with who recorded it and when.
 */
using Dralarix.Core.Enums;

namespace Dralarix.Core.Entities;

public class StockMovement
{
    public int Id { get; set; }
    public int ItemId { get; set; }
    public MovementType MovementType { get; set; }
    public int Quantity { get; set; }
    public DateTime MovementDate { get; set; } = DateTime.Now;
    public int? DeviceId { get; set; }
    public string? CreatedBy { get; set; }
    public string? Notes { get; set; }

    public InventoryItem Item { get; set; } = null!;
    public DeviceOrder? Device { get; set; }
}
