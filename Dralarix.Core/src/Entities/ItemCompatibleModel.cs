namespace Dralarix.Core.Entities;

/// <summary>جدول ربط توافق قطعة/ملحق مع موديلات أجهزة (علاقة M:N بين InventoryItem و DeviceModel).</summary>
public class ItemCompatibleModel
{
    /// <summary>
    /// The pair ItemId and DeviceModelId identifies one compatibility link; a duplicate pair would
    /// list the same model twice.
    /// </summary>
    public int ItemId { get; set; }
    public int DeviceModelId { get; set; }

    public InventoryItem Item { get; set; } = null!;
    public DeviceModel DeviceModel { get; set; } = null!;
}
