/*
 * Models the repair cart before it is saved: catalog entries, editable order lines, and devices
 * assembled at the workbench. An OrderLine takes its starting price from a CatalogItem and
 * recomputes its total when quantity or unit price changes. A CartDevice holds one device's fixed
 * details with its lines and images and derives its totals. ToRequest then converts the device and
 * its lines into a NewDeviceRequest, normalizing blank text to null.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Models;

namespace Dralarix.WPF.ViewModels;

/// <summary>
/// FitsModel treats a null model, or a null or empty CompatibleModelIds, as fitting; with ids [3,
/// 7], model 5 does not fit.
/// </summary>
public record CatalogItem(
    int? InventoryItemId,
    string Name,
    bool IsService,
    decimal Price,
    decimal Cost,
    int Available,
    bool IsExternal = false,
    Core.Enums.DevicePlatform Platform = Core.Enums.DevicePlatform.All,
    IReadOnlyList<int>? CompatibleModelIds = null,
    string? WarrantyPeriod = null)
{
    /// <summary>True إذا لم تكن القطعة مقيّدة بموديلات محددة، أو كان الموديل من ضمنها.</summary>
    public bool FitsModel(int? modelId) =>
        modelId is null || CompatibleModelIds is not { Count: > 0 }
        || CompatibleModelIds.Contains(modelId.Value);

    /// <summary>
    /// N0 formats the price with no decimals and with group separators from the current culture.
    /// </summary>
    public string ChipText => $"{Name} • {Price:N0} د.ع";

    /// <summary>
    /// Stock is shown only for non-service items.
    /// </summary>
    public string Display => IsService
        ? $"{Name}  —  {Price:N0} د.ع  (خدمة)"
        : $"{Name}  —  {Price:N0} د.ع  (متوفر: {Available})";
}

public partial class OrderLine : ObservableObject
{
    /// <summary>
    /// The unit price is copied from the catalog price, so later edits to UnitPrice leave Item
    /// unchanged; warranty text is trimmed, and null becomes empty.
    /// </summary>
    public OrderLine(CatalogItem item, int quantity, string? warrantyText = null)
    {
        Item = item;
        // Assigning the backing fields raises no change notifications during construction.
        _quantity = quantity;
        _unitPrice = item.Price;
        _warrantyText = warrantyText?.Trim() ?? string.Empty;
    }

    public CatalogItem Item { get; }

    public string Name => Item.Name;

    /// <summary>
    /// External is checked first, so an external item also flagged as a service is labelled as an
    /// external part.
    /// </summary>
    public string TypeLabel => Item.IsExternal ? "قطعة خارجية" : Item.IsService ? "خدمة" : "قطعة غيار";

    [ObservableProperty] private string _warrantyText;

    /// <summary>
    /// A change to quantity or unit price also raises LineTotal, so bound totals refresh.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(LineTotal))]
    private int _quantity;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(LineTotal))]
    private decimal _unitPrice;

    /// <summary>
    /// For example, 2 × 15000 gives 30000.
    /// </summary>
    public decimal LineTotal => Quantity * UnitPrice;

    /// <summary>
    /// Only inventory parts with an id are tracked; services and external items are not.
    /// </summary>
    public bool IsStockTracked => !Item.IsService && !Item.IsExternal && Item.InventoryItemId is not null;

    /// <summary>
    /// The edited UnitPrice is sent together with the catalog Cost.
    /// </summary>
    public OrderLineInput ToInput() => new(Item.InventoryItemId, Name, Item.IsService,
        Quantity, UnitPrice, Item.Cost, WarrantyText);
}

/// <summary>خيار منصّة الجهاز في قائمة الاختيار السريعة.</summary>
public record PlatformOption(string Title, DevicePlatform? Platform);

/// <summary>بند مشاكل سريع، مرتبط بالمنصّة أحياناً.</summary>
public record QuickProblem(string Text, DevicePlatform Platform = DevicePlatform.All);

/// <summary>الجهاز أثناء تجميعه في طاولة العمل — قبل حفظه.</summary>
public partial class CartDevice : ObservableObject
{
    public CartDevice(DeviceType deviceType, string model, DeviceLockType lockType, string? lockValue,
        string? accessories, string problem, string? notes, decimal laborCost, decimal discount,
        IReadOnlyList<OrderLine> lines, IReadOnlyList<byte[]> images)
    {
        DeviceType = deviceType;
        Model = model;
        LockType = lockType;
        LockValue = lockValue;
        Accessories = accessories;
        Problem = problem;
        Notes = notes;
        LaborCost = laborCost;
        Discount = discount;
        Lines = lines;
        Images = images;
    }

    /// <summary>
    /// Number is the only observable property, so it alone can change after construction and notify
    /// bindings.
    /// </summary>
    [ObservableProperty] private int _number;

    public PlatformOption? Platform { get; init; }

    /// <summary>الفني المكلَّف بهذا الجهاز (اختياري).</summary>
    public TechnicianOption? Technician { get; init; }

    /// <summary>
    /// Shows "—" when there is no technician or its Id is null.
    /// </summary>
    public string TechnicianName => Technician?.Id is null ? "—" : Technician.Name;

    /// <summary>الجهاز الأصلي الذي يعود هذا الجهاز ضمن ضمانه.</summary>
    public DeviceOrder? WarrantyOf { get; init; }

    /// <summary>جهاز للفحص فقط دون إصلاح.</summary>
    public bool IsDiagnosisOnly { get; init; }

    /// <summary>وسم الجهاز في طاولة العمل والوصل.</summary>
    public string Tag => WarrantyOf is not null ? $"ضمان #{WarrantyOf.Id}"
        : IsDiagnosisOnly ? "فحص فقط" : string.Empty;

    public DeviceType DeviceType { get; }
    public string Model { get; }
    public DeviceLockType LockType { get; }
    public string? LockValue { get; }
    public string? Accessories { get; }
    public string Problem { get; }
    public string? Notes { get; }
    public decimal LaborCost { get; }
    public decimal Discount { get; }
    public IReadOnlyList<OrderLine> Lines { get; }
    public IReadOnlyList<byte[]> Images { get; }

    public string TypeName => DeviceType?.Name ?? "—";

    /// <summary>
    /// The sum is recalculated from the line totals on every read.
    /// </summary>
    public decimal PartsCost => Lines.Sum(l => l.LineTotal);

    /// <summary>
    /// For example, 10000 labor + 30000 parts − 5000 discount gives 35000; nothing clamps a
    /// discount larger than the rest.
    /// </summary>
    public decimal Total => LaborCost + PartsCost - Discount;

    public string Extras
    {
        get
        {
            // With 2 lines and no images the result is "2 بند"; null parts are filtered out, so no
            // stray separator appears.
            var lines = Lines.Count;
            var images = Images.Count;
            return lines == 0 && images == 0
                ? "—"
                : string.Join(" • ", new[] { lines > 0 ? $"{lines} بند" : null, images > 0 ? $"{images} صورة" : null }
                    .Where(s => s is not null));
        }
    }

    /// <summary>
    /// The lock type is forced to None when the lock value is blank, and IsWarrantyClaim follows
    /// from WarrantyOf being set.
    /// </summary>
    public NewDeviceRequest ToRequest() => new(
        new DeviceOrder
        {
            DeviceName = Model,
            DeviceTypeId = DeviceType?.Id,
            DeviceLockType = string.IsNullOrWhiteSpace(LockValue) ? DeviceLockType.None : LockType,
            DeviceLockValue = NullIfEmpty(LockValue),
            Accessories = NullIfEmpty(Accessories),
            Problem = Problem,
            Notes = NullIfEmpty(Notes),
            LaborCost = LaborCost,
            Discount = Discount,
            TechnicianId = Technician?.Id,
            IsWarrantyClaim = WarrantyOf is not null,
            WarrantyOfDeviceId = WarrantyOf?.Id,
            IsDiagnosisOnly = IsDiagnosisOnly,
        },
        Lines.Select(l => l.ToInput()).ToList(),
        Images.ToList());

    /// <summary>
    /// Whitespace-only text becomes null; any other text is trimmed.
    /// </summary>
    private static string? NullIfEmpty(string? text) =>
        string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
