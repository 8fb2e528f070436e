/*
 * Groups purchase lines for an optional supplier under a status that starts as Draft, stamped with
 * the local creation time.
 */
using Dralarix.Core.Enums;

namespace Dralarix.Core.Entities;

public class PurchaseOrder
{
    public int Id { get; set; }
    public int? SupplierId { get; set; }
    public PurchaseOrderStatus Status { get; set; } = PurchaseOrderStatus.Draft;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public string? CreatedBy { get; set; }
    public string? Notes { get; set; }

    public Supplier? Supplier { get; set; }
    public ICollection<PurchaseOrderLine> Lines { get; set; } = new List<PurchaseOrderLine>();

    /// <summary>
    /// Recomputed on each read from Lines; lines of 2×5 and 1×3 give 13, and an empty list gives 0.
    /// </summary>
    public decimal Total => Lines.Sum(l => l.Total);
}
