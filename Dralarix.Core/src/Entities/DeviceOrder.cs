using Dralarix.Core.Enums;

namespace Dralarix.Core.Entities;

/// <summary>
/// Repair order holding pricing, status, lock, warranty and payment data for one device.
/// </summary>
public class DeviceOrder : ISoftDeletable
{
    public int Id { get; set; }
    public string DeviceName { get; set; } = null!;
    public string? Problem { get; set; }

    // الأسعار
    public decimal LaborCost { get; set; }
    /// <summary>
    /// PartsCost feeds Total, while ShopCost feeds NetProfit; the two can differ.
    /// </summary>
    public decimal PartsCost { get; set; }
    public decimal ShopCost { get; set; }
    public decimal Discount { get; set; }
    /// <summary>
    /// Stored rather than computed, so it is only current after Recalculate runs.
    /// </summary>
    public decimal Total { get; set; }
    public decimal Paid { get; set; }
    /// <summary>
    /// Stored value; refresh it through Recalculate or ApplyPayments after any change to Total or
    /// Paid.
    /// </summary>
    public decimal Remaining { get; set; }

    public DeviceStatus Status { get; set; } = DeviceStatus.Inspection;

    public DateTime? ReceivedAt { get; set; }
    public DateTime? DeliveredAt { get; set; }
    public DateTime? RepairedAt { get; set; }
    public DateTime? ReminderSentAt { get; set; }

    public string? Barcode { get; set; }

    /// <summary>
    /// CustomerName and CustomerPhone are kept alongside the link, so an order still shows a name
    /// when CustomerId is null.
    /// </summary>
    public int? CustomerId { get; set; }
    public int? InvoiceId { get; set; }
    public ServiceInvoice? Invoice { get; set; }

    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }
    public string? Notes { get; set; }
    public string? TechnicalNotes { get; set; }

    /// <summary>الفني المسؤول عن الجهاز (AppUser.Id).</summary>
    public int? TechnicianId { get; set; }
    public AppUser? Technician { get; set; }

    /// <summary>صيانة ضمان — True يعني أن هذا الجهاز هو إصلاح إعادة لجهاز سابق (WarrantyOfDeviceId).</summary>
    public bool IsWarrantyClaim { get; set; }

    /// <summary>الجهاز الأصلي الذي يُعد هذا إعادةً له.</summary>
    public int? WarrantyOfDeviceId { get; set; }

    /// <summary>فحص بدون تسعير — يظهر وسمه في OrderTag ما دام الأمر في الفحص أو بانتظار الموافقة.</summary>
    public bool IsDiagnosisOnly { get; set; }

    public DateTime? FeedbackSentAt { get; set; }

    public DeviceLockType DeviceLockType { get; set; } = DeviceLockType.None;

    /// <summary>القيمة الخام للقفل: نمط (أرقام ١–٩ مفصولة بشرطة مثل 9-8-7) أو رمز نصي.</summary>
    public string? DeviceLockValue { get; set; }
    public string? Accessories { get; set; }
    public int? DeviceTypeId { get; set; }

    /// <summary>ضمان الجهاز — عدد الأيام من يوم التسليم (0 = بلا ضمان).</summary>
    public int WarrantyDays { get; set; }

    public string? TrackingId { get; set; }
    public bool IsCloudSynced { get; set; }
    public string? CreatedBy { get; set; }

    public bool IsDeleted { get; set; }
    public DateTime? DeletedAt { get; set; }
    public string? DeletedBy { get; set; }

    /// <summary>
    /// ShopCost is not part of Total; for example Labor 20000 plus Parts 15000 minus Discount 5000
    /// gives Total 30000, and after Paid 10000, Remaining is 20000.
    /// </summary>
    public void Recalculate()
    {
        Total = LaborCost + PartsCost - Discount;
        Remaining = Total - Paid;
    }

    /// <summary>يطبّق المدفوع المحسوب من الدفعات ويعيد حساب المتبقي.</summary>
    public void ApplyPayments(decimal paidFromLedger)
    {
        Paid = paidFromLedger;
        Remaining = Total - paidFromLedger;
    }

    public ICollection<DeviceOrderLine> Lines { get; set; } = new List<DeviceOrderLine>();
    public ICollection<DevicePayment> Payments { get; set; } = new List<DevicePayment>();
    public ICollection<StockMovement> StockMovements { get; set; } = new List<StockMovement>();

    public DeviceType? DeviceType { get; set; }
    public Customer? Customer { get; set; }

    /// <summary>نوع القفل الفعلي: بلا قيمة = None، وإن لم يُحدَّد النوع يُستنتج من شكل القيمة.</summary>
    public static DeviceLockType InferLockType(DeviceLockType type, string? value)
    {
        // A blank value always means no lock, even when a type is set.
        if (string.IsNullOrWhiteSpace(value))
            return DeviceLockType.None;
        if (type != DeviceLockType.None)
            return type;
        // With no explicit type, any value that does not parse as a pattern is treated as a
        // password.
        return IsPatternText(value) ? DeviceLockType.Pattern : DeviceLockType.Password;
    }

    /// <summary>نمط = رقمان على الأقل من ١–٩ مفصولة بشرطة بلا تكرار.</summary>
    public static bool IsPatternText(string? value)
    {
        // "1-5-9" passes; "1-1-2", "0-3" and "7" fail because of a repeat, the digit 0, or only
        // one node.
        var parts = (value ?? string.Empty).Trim().Split('-');
        return parts.Length >= 2
            && parts.All(p => p.Length == 1 && p[0] is >= '1' and <= '9')
            && parts.Distinct().Count() == parts.Length;
    }

    public DeviceLockType EffectiveLockType => InferLockType(DeviceLockType, DeviceLockValue);

    public bool IsPatternLock => EffectiveLockType == DeviceLockType.Pattern;

    /// <summary>
    /// The non-null assertion holds because EffectiveLockType is None whenever the value is blank.
    /// </summary>
    public string LockDisplay => EffectiveLockType != DeviceLockType.None ? DeviceLockValue!.Trim() : string.Empty;

    public string LockLabel => IsPatternLock ? "نمط القفل" : "رمز القفل";

    public bool HasLock => LockDisplay.Length > 0;

    /// <summary>
    /// Total minus ShopCost, for example 30000 minus 12000 gives 18000; this is the input to
    /// AppUser.CalculateCommission.
    /// </summary>
    public decimal NetProfit => Total - ShopCost;

    /// <summary>
    /// Plain settable count, not derived from stored images, so it must be filled by whoever loads
    /// the order.
    /// </summary>
    public int ImageCount { get; set; }

    public bool HasImages => ImageCount > 0;

    public string TechnicianName => Technician?.Name ?? string.Empty;

    /// <summary>نهاية ضمان الجهاز = تاريخ التسليم + أيام الضمان.</summary>
    public DateTime? WarrantyEndDate => DeliveredAt is null || WarrantyDays <= 0
        ? null
        : DeliveredAt.Value.AddDays(WarrantyDays);

    /// <summary>وسم الأمر: "صيانة ضمان"، أو "فحص بدون تسعير" ما دام الأمر في الفحص أو بانتظار الموافقة.</summary>
    public string OrderTag => IsWarrantyClaim
        ? $"صيانة ضمان (أمر {WarrantyOfDeviceId})"
        : IsDiagnosisOnly && Status is DeviceStatus.Inspection or DeviceStatus.AwaitingApproval
            ? "فحص بدون تسعير"
            : string.Empty;

    /// <summary>قطع الغيار ذات ضمان مسجّل — "الوصف: نص الضمان" بلا تكرار.</summary>
    public IReadOnlyList<string> PartWarranties =>
        Lines.Where(l => !string.IsNullOrWhiteSpace(l.WarrantyText))
             .Select(l => $"{l.Description}: {l.WarrantyText!.Trim()}")
             .Distinct()
             .ToList();

    /// <summary>ملخص الضمان: ضمان الجهاز ثم ضمانات القطع، مفصولة بـ " • ".</summary>
    public string WarrantySummary
    {
        get
        {
            var device = WarrantyDays <= 0
                ? null
                : $"الجهاز {WarrantyDays} يوم" + (WarrantyEndDate is { } end ? $" (حتى {end:yyyy/MM/dd})" : string.Empty);
            // Null entries are dropped, so with no device warranty and no part warranties the
            // summary is an empty string.
            return string.Join(" • ", new[] { device }.Concat(PartWarranties).Where(s => s != null));
        }
    }
}
