using Dralarix.Core.Entities;

namespace Dralarix.Core.Security;

/// <summary>
/// كتالوج الصلاحيات. هنا تُعرَّف الصلاحيات مرة واحدة مع مجموعاتها ومفاتيحها.
///
/// كل صلاحية تحمل دالتي قراءة وكتابة صريحتين بدل الربط (reflection): استدعاء صريح
/// وسهل التتبع أسلم من الاعتماد على أسماء الخصائص كنصوص.
/// </summary>
public static class PermissionCatalog
{
    // أسماء المجموعات تبقى عربية لأنها معروضة في الشاشة كما هي.
    public const string Maintenance   = "الصيانة";
    public const string Inventory     = "المخزن";
    public const string Finance       = "المالية والإدارة";
    public const string Communication = "التواصل";

    /// <summary>جميع الصلاحيات مسطّحة.</summary>
    public static IEnumerable<PermissionDefinition> All =>
        Groups.SelectMany(g => g.Permissions);

    /// <summary>يبحث عن صلاحية بمفتاحها، أو null إن لم توجد.</summary>
    public static PermissionDefinition? Find(string key) =>
        ByKey.GetValueOrDefault(key);

    /// <summary>
    /// ينسخ كل الصلاحيات من مستخدم إلى آخر، صلاحيةً صلاحية من الكتالوج،
    /// فلا تسقط أي صلاحية تُضاف إليه لاحقاً.
    /// </summary>
    public static void CopyPermissions(AppUser from, AppUser to)
    {
        // Every flag in the catalogue is overwritten, including false ones, so afterwards the
        // target matches the source exactly rather than merging with it. The requires links are
        // not checked here; the target gets whatever combination the source had.
        foreach (var d in All)
            d.Write(to, d.Read(from));
    }

    /// <summary>يمنح مستخدماً كل الصلاحيات.</summary>
    public static AppUser GrantAll(this AppUser user)
    {
        // Setting every flag to true keeps each requires link satisfied, e.g. CanDeliverOrder
        // together with CanChangeStatus.
        foreach (var d in All)
            d.Write(user, true);
        // The same instance is returned, so the call can be chained.
        return user;
    }

    // كل صلاحية تقرأ وتكتب الخاصية نفسها في AppUser.
    // ثم يُستخرج من هذه المجموعات فهرس المفاتيح أدناه.
    public static IReadOnlyList<PermissionGroup> Groups { get; } =
    [
        new(Maintenance, "Wrench",
        [
            Define(nameof(AppUser.CanAddOrder),      Maintenance,
                "استلام جهاز جديد",
                "إنشاء فواتير وأوامر الصيانة",
                u => u.CanAddOrder,      (u, v) => u.CanAddOrder = v),
            Define(nameof(AppUser.CanEditOrder),     Maintenance,
                "تعديل الأمر وتكلفته",
                "تغيير أجر اليد والتكلفة النهائية",
                u => u.CanEditOrder,     (u, v) => u.CanEditOrder = v),
            Define(nameof(AppUser.CanDeleteOrder),   Maintenance,
                "حذف أمر الصيانة",
                "إلغاء الأمر وإرجاع قطعه للمخزن",
                u => u.CanDeleteOrder,   (u, v) => u.CanDeleteOrder = v),
            Define(nameof(AppUser.CanChangeStatus),  Maintenance,
                "تغيير حالة الجهاز",
                "نقل الجهاز بين مراحل الصيانة",
                u => u.CanChangeStatus,  (u, v) => u.CanChangeStatus = v),
            Define(nameof(AppUser.CanDeliverOrder),  Maintenance,
                "تسليم الجهاز",
                "تسليم الجهاز للعميل واستلام الحساب",
                u => u.CanDeliverOrder,  (u, v) => u.CanDeliverOrder = v,
                // التسليم يغيّر حالة الجهاز أصلاً، فوجوده دونها بلا معنى.
                requires: nameof(AppUser.CanChangeStatus))
        ]),

        new(Inventory, "Warehouse",
        [
            Define(nameof(AppUser.CanViewInventory),   Inventory,
                "عرض المخزن",
                "فتح المخزن وطلبات الشراء",      u => u.CanViewInventory,   (u, v) => u.CanViewInventory = v),
            Define(nameof(AppUser.CanEditInventory),   Inventory,
                "إضافة وتعديل الأصناف",
                "الأصناف والتوالف وطلبات الشراء",
                u => u.CanEditInventory,   (u, v) => u.CanEditInventory = v,
                requires: nameof(AppUser.CanViewInventory)),
            Define(nameof(AppUser.CanDeleteInventory), Inventory,
                "حذف الأصناف",
                "حذف صنف من المخزن نهائياً",      u => u.CanDeleteInventory, (u, v) => u.CanDeleteInventory = v,
                requires: nameof(AppUser.CanViewInventory))
        ]),

        new(Finance, "ShieldAccountOutline",
        [
            Define(nameof(AppUser.CanViewFinancials),   Finance,
                "التقارير المالية",
                "الإيرادات والأرباح وتكلفة المحل",
                u => u.CanViewFinancials,   (u, v) => u.CanViewFinancials = v),
            Define(nameof(AppUser.CanCloseShift),       Finance,
                "تقفيل الوردية",
                "المصروفات وإغلاق اليومية وطباعة تقريرها",
                u => u.CanCloseShift,       (u, v) => u.CanCloseShift = v),
            Define(nameof(AppUser.CanManageSuppliers),  Finance,
                "إدارة الموردين",
                "حسابات الموردين ودفعاتهم",
                u => u.CanManageSuppliers,  (u, v) => u.CanManageSuppliers = v),
            Define(nameof(AppUser.CanManageUsers),      Finance,
                "إدارة المستخدمين",
                "الحسابات والصلاحيات وسجل المراقبة",
                u => u.CanManageUsers,      (u, v) => u.CanManageUsers = v),
            Define(nameof(AppUser.CanAccessSettings),   Finance,
                "إعدادات النظام",
                "إعدادات المركز والنسخ الاحتياطي",
                u => u.CanAccessSettings,   (u, v) => u.CanAccessSettings = v)
        ]),

        new(Communication, "Whatsapp",
        [
            Define(nameof(AppUser.CanSendWhatsApp), Communication,
                "رسائل الواتساب",
                "إرسال إشعارات العملاء وإعداد الواتساب",
                u => u.CanSendWhatsApp, (u, v) => u.CanSendWhatsApp = v)
        ]),
    ];

    // فهرس المفاتيح. ordinal على التحديد: "CanX" نصّ لاتيني ثابت في كل الثقافات.
    /// <summary>
    /// ByKey is built from Groups during static initialisation, so Groups must stay declared above
    /// it. Otherwise Groups is still null when ByKey is built and the class fails to load. Two
    /// definitions sharing a key make ToDictionary throw at load time too.
    /// </summary>
    private static readonly Dictionary<string, PermissionDefinition> ByKey =
        Groups.SelectMany(g => g.Permissions)
              .ToDictionary(p => p.Key, StringComparer.Ordinal);

    // المفاتيح تُمرَّر بالتعبير nameof: لو أُعيدت تسمية الخاصية في AppUser
    // ينكسر البناء بدل أن يبقى الاسم نصاً قديماً في وقت التشغيل.
    private static PermissionDefinition Define(
        string key, string group, string title, string description,
        Func<AppUser, bool> read, Action<AppUser, bool> write,
        string? requires = null) =>
        new(key, group, title, description, read, write, requires);
}
