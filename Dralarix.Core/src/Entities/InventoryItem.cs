/*
 * Describes a spare part or a service, with its purchase and selling prices, stock level, reorder
 * threshold and optional supplier. It also holds the item's movement and waste history and the
 * device models it fits. Services are exempt from the stock rules below: they never count as low
 * and always satisfy any requested quantity.
 */
using Dralarix.Core.Enums;

namespace Dralarix.Core.Entities;

public class InventoryItem
{
    public int Id { get; set; }

    public string ItemCode { get; set; } = null!;
    public string ItemName { get; set; } = string.Empty;
    public ItemType ItemType { get; set; } = ItemType.SparePart;
    public decimal PurchasePrice { get; set; }
    public decimal SellingPrice { get; set; }
    public int Quantity { get; set; }
    public int MinQuantity { get; set; } = 1;
    public int? SupplierId { get; set; }
    public DevicePlatform Platform { get; set; } = DevicePlatform.All;
    public string? Notes { get; set; }

    /// <summary>وصف أو ضمان نصي حر.</summary>
    public string? WarrantyPeriod { get; set; }

    public byte[]? RowVersion { get; set; }

    public Supplier? Supplier { get; set; }
    public ICollection<StockMovement> StockMovements { get; set; } = new List<StockMovement>();
    public ICollection<WasteRecord> WasteRecords { get; set; } = new List<WasteRecord>();

    /// <summary>موديلات الأجهزة التي تتوافق معها هذه القطعة/الملحق (M:N عبر ItemCompatibleModel).</summary>
    public ICollection<ItemCompatibleModel> CompatibleModels { get; set; } = new List<ItemCompatibleModel>();

    public bool IsService => ItemType == ItemType.Service;
    /// <summary>
    /// The threshold itself counts as low: with the default MinQuantity 1, a quantity of 1, 0 or
    /// less is low and 2 is not.
    /// </summary>
    public bool IsLowStock => !IsService && Quantity <= MinQuantity;

    /// <summary>
    /// An exact match is enough: Quantity 3 covers a request of 3 but not 4.
    /// </summary>
    public bool HasStock(int requested) => IsService || Quantity >= requested;
}
