/*
 * Holds a supplier's contact details, a stored balance, the items it supplies and its transaction
 * history.
 */
namespace Dralarix.Core.Entities;

public class Supplier
{
    public int Id { get; set; }
    public string SupplierName { get; set; } = string.Empty;
    public string? Phone { get; set; }
    public string? Address { get; set; }
    /// <summary>
    /// A plain stored value; this class does not sum the transactions' BalanceEffect into it.
    /// </summary>
    public decimal CurrentBalance { get; set; }
    public string? Notes { get; set; }

    public ICollection<InventoryItem> Items { get; set; } = new List<InventoryItem>();
    public ICollection<SupplierTransaction> Transactions { get; set; } = new List<SupplierTransaction>();
}
