using Dralarix.Core.Entities;

namespace Dralarix.Core.Interfaces;

/// <summary>
/// طباعة ملصقات الأجهزة وبنود المخزون.
/// </summary>
public interface IDeviceStickerPrintService
{
    /// <summary>ملصق الجهاز المستلم.</summary>
    public bool PrintDeviceSticker(DeviceOrder order, AppSettings settings);

    /// <summary>ملصق بند المخزون (صندوق قطعة).</summary>
    public bool PrintItemLabel(InventoryItem item, AppSettings settings);
}
