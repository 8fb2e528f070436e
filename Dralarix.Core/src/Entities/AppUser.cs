using Dralarix.Core.Enums;
using Dralarix.Core.Security;

namespace Dralarix.Core.Entities;

/// <summary>
/// Staff account that carries commission settings and per-feature permission flags; IsAdmin
/// bypasses every flag through Has.
/// </summary>
public class AppUser
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;

    /// <summary>عمولة الفني — تُحتسب على صافي ربح الجهاز المُسلَّم. Percentage بنسبة مئوية · FixedAmount مبلغ ثابت لكل جهاز.</summary>
    public CommissionType CommissionType { get; set; } = CommissionType.Percentage;

    /// <summary>
    /// One number read two ways: a percent such as 10 under Percentage, or a whole amount per
    /// device under FixedAmount.
    /// </summary>
    public decimal CommissionValue { get; set; } // النسبة أو المبلغ — قيمة واحدة تُفسَّر حسب النوع

    /// <summary>
    /// Zero or negative CommissionValue counts as no commission, so CalculateCommission returns 0
    /// whatever the type.
    /// </summary>
    public bool HasCommission => CommissionValue > 0;

    public string CommissionLabel =>
        HasCommission ? (CommissionType == CommissionType.FixedAmount ? $"{CommissionValue:N0} د.ع ثابت/جهاز" : $"{CommissionValue:0.##}% من صافي الربح")
                      : "بلا عمولة";

    /// <summary>العمولة لجهاز واحد حسب نوعها من صافي الربح (الإجمالي − التكلفة).</summary>
    public decimal CalculateCommission(decimal netProfit) => !HasCommission ? 0
        : (CommissionType == CommissionType.FixedAmount
            ? Math.Round(CommissionValue, 0)
            : Math.Round(Math.Max(0, netProfit) * CommissionValue / 100m, 0));

    /// <summary>
    /// Order permissions default to true for a new user, while delete, inventory, financial and
    /// admin flags default to false.
    /// </summary>
    public bool CanAddOrder { get; set; } = true;
    public bool CanEditOrder { get; set; } = true;
    public bool CanChangeStatus { get; set; } = true;
    public bool CanDeliverOrder { get; set; } = true;
    public bool CanSendWhatsApp { get; set; } = true;
    public bool CanDeleteOrder { get; set; }

    // ── المخزون (مستقل عن خصائص الأوامر) ──
    public bool CanViewInventory { get; set; }
    public bool CanEditInventory { get; set; }
    public bool CanDeleteInventory { get; set; }
    public bool CanViewFinancials { get; set; }

    public bool CanCloseShift { get; set; }
    public bool CanManageSuppliers { get; set; }
    public bool CanManageUsers { get; set; }
    public bool CanAccessSettings { get; set; }

    /// <summary>
    /// When true, both Has overloads return true without reading any other flag.
    /// </summary>
    public bool IsAdmin { get; set; }

    /// <summary>مساعد موحّد لفحص الصلاحية: المدير يرى كل شيء، وغيره يُقرأ حسب العلم المُمرَّر.</summary>
    public bool Has(Func<AppUser, bool> permission) => IsAdmin || permission(this);

    /// <summary>فحص بمفتاح الصلاحية النصي (PermissionCatalog).
    /// المدير أو المفتاح الفارغ: مسموح دائماً.</summary>
    public bool Has(string permission) => IsAdmin || string.IsNullOrEmpty(permission) || (PermissionCatalog.Find(permission) is { } d && d.Read(this));
}
