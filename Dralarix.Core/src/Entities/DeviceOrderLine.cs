namespace Dralarix.Core.Entities;

/// <summary>سطر داخل أمر الصيانة: ItemId==null و IsService==false = بند خارجي، IsService==true = خدمة،
/// وإلا قطعة مخزونية معروفة (InventoryItem).</summary>
public class DeviceOrderLine
{
    public int Id { get; set; }
    public int DeviceId { get; set; }

    public int? ItemId { get; set; }
    public InventoryItem? Item { get; set; }

    public bool IsService { get; set; }

    /// <summary>الاسم المحفوظ وقت الإدخال.</summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Quantity times UnitPrice gives LineTotal; UnitCost is kept so profit can use the cost at the
    /// time of entry.
    /// </summary>
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }

    public decimal UnitCost { get; set; }

    /// <summary>نص ضمان حر — null أو فارغ = بلا ضمان مسجّل.</summary>
    public string? WarrantyText { get; set; }

    /// <summary>
    /// For example 2 at 7500 gives 15000. No rounding is applied.
    /// </summary>
    public decimal LineTotal => Quantity * UnitPrice;

    /// <summary>بند خارجي = لا صنف في المخزون ولا خدمة.</summary>
    public bool IsExternal => ItemId is null && !IsService;
}
