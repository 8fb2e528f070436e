using Dralarix.Core.Enums;

namespace Dralarix.Core.Entities;

/// <summary>موديل جهاز للتوافق — كل قطعة/ملحق يُربط بموديلات متوافقة عبر ItemCompatibleModel.</summary>
public class DeviceModel
{
    /// <summary>
    /// Compatibility is stored per model row, so deleting a model also affects its links in
    /// ItemCompatibleModel.
    /// </summary>
    public int Id { get; set; }
    public DevicePlatform Platform { get; set; } = DevicePlatform.Android;
    public string ModelName { get; set; } = string.Empty;
    public ICollection<ItemCompatibleModel> CompatibleItems { get; set; } = new List<ItemCompatibleModel>();
}
