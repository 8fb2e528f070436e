/*
 * Keeps one Arabic display label per member for each registered enum type and converts in both
 * directions. Map<TEnum> looks up the type's dictionary in Maps and casts it back to its typed
 * form. ToLabel uses that dictionary and falls back to the member name. FromLabel first tries an
 * exact match on the trimmed label, then a case-insensitive parse of the member name, and
 * otherwise returns the default value. Only the ten enum types registered in Maps can be used. Any
 * other type makes the Maps indexer throw KeyNotFoundException.
 */
namespace Dralarix.Core.Enums
{
    /// <summary>
    /// خريطة التسميات العربية لكل تعداد — مصدر واحد لنصوص عرض الحالات في كل
    /// طبقات النظام (واجهة المستخدم، استيراد Excel، الطباعة، إلخ) لمنع تفاوت
    /// التسميات بين الشاشات والملفات.
    /// </summary>
    public static class EnumLabels
    {
        /// <summary>
        /// Covers all eight DeviceStatus members, so ToLabel never falls back to a member name for
        /// this type.
        /// </summary>
        private static readonly Dictionary<DeviceStatus, string> DeviceStatusMap = new()
        {
            [DeviceStatus.Inspection]       = "قيد الفحص",
            [DeviceStatus.AwaitingApproval] = "تم الفحص وبانتظار موافقة العميل",
            [DeviceStatus.InProgress]       = "جاري الصيانة",
            [DeviceStatus.Repaired]         = "تم الإصلاح بنجاح",
            [DeviceStatus.Cancelled]        = "تعذر الإصلاح / تم الإلغاء",
            [DeviceStatus.Delivered]        = "تم التسليم للعميل",
            [DeviceStatus.CustomerApproved] = "تمت موافقة العميل",
            [DeviceStatus.CustomerRejected] = "رفض العميل الصيانة",
        };

        private static readonly Dictionary<MovementType, string> MovementTypeMap = new()
        {
            [MovementType.PurchaseIn]        = "شراء وارد",
            [MovementType.IssuedToOrder]     = "صرف لأمر صيانة",
            [MovementType.ReturnFromOrder]   = "مرتجع من صيانة",
            [MovementType.Waste]             = "توالف",
            [MovementType.StockAdjustment]   = "تعديل جرد",
            [MovementType.OpeningBalance]    = "رصيد افتتاحي",
        };

        private static readonly Dictionary<PaymentType, string> PaymentTypeMap = new()
        {
            [PaymentType.Deposit]       = "عربون مقدم",
            [PaymentType.FinalDelivery] = "دفعة تسليم نهائية",
            [PaymentType.Installment]   = "دفعة حساب مجزأة",
            [PaymentType.Refund]        = "استرجاع للعميل",
        };

        private static readonly Dictionary<ItemType, string> ItemTypeMap = new()
        {
            [ItemType.SparePart] = "قطعة غيار",
            [ItemType.Service]   = "خدمة",
        };

        private static readonly Dictionary<SupplierTransactionType, string> SupplierTransactionTypeMap = new()
        {
            [SupplierTransactionType.PurchaseInvoice] = "فاتورة شراء",
            [SupplierTransactionType.CashPayment]     = "سداد نقدي",
            [SupplierTransactionType.PurchaseReturn]  = "مرتجع مشتريات",
        };

        private static readonly Dictionary<AuditAction, string> AuditActionMap = new()
        {
            [AuditAction.Modified] = "تعديل",
            [AuditAction.Deleted]  = "حذف",
            [AuditAction.Event]    = "حدث",
            [AuditAction.Created]  = "إضافة",
        };

        private static readonly Dictionary<PurchaseOrderStatus, string> PurchaseOrderStatusMap = new()
        {
            [PurchaseOrderStatus.Draft]   = "مسودة",
            [PurchaseOrderStatus.Ordered] = "تم الطلب",
            [PurchaseOrderStatus.Closed]  = "مغلق",
        };

        /// <summary>
        /// The All member is shown as "general", not as a list of platforms.
        /// </summary>
        private static readonly Dictionary<DevicePlatform, string> DevicePlatformMap = new()
        {
            [DevicePlatform.All]     = "عام",
            [DevicePlatform.Android] = "أندرويد",
            [DevicePlatform.iOS]     = "iOS",
            [DevicePlatform.Windows] = "ويندوز",
            [DevicePlatform.Mac]     = "ماك",
        };

        private static readonly Dictionary<DeviceLockType, string> DeviceLockTypeMap = new()
        {
            [DeviceLockType.None]     = "بدون",
            [DeviceLockType.Password] = "رمز",
            [DeviceLockType.Pattern]  = "نمط",
        };

        private static readonly Dictionary<PaymentMethod, string> PaymentMethodMap = new()
        {
            [PaymentMethod.Cash]   = "نقدي",
            [PaymentMethod.Card]   = "بطاقة مصرفية",
            [PaymentMethod.Wallet] = "محفظة إلكترونية",
        };

        /// <summary>
        /// Adding a new enum needs both a typed map field and an entry here. Map casts the stored
        /// object back to Dictionary&lt;TEnum, string&gt;, so a map registered under the wrong type
        /// key throws InvalidCastException.
        /// </summary>
        private static readonly Dictionary<Type, object> Maps = new()
        {
            [typeof(PaymentMethod)]           = PaymentMethodMap,
            [typeof(DeviceLockType)]          = DeviceLockTypeMap,
            [typeof(DevicePlatform)]          = DevicePlatformMap,
            [typeof(PurchaseOrderStatus)]     = PurchaseOrderStatusMap,
            [typeof(AuditAction)]             = AuditActionMap,
            [typeof(DeviceStatus)]            = DeviceStatusMap,
            [typeof(MovementType)]            = MovementTypeMap,
            [typeof(PaymentType)]             = PaymentTypeMap,
            [typeof(ItemType)]                = ItemTypeMap,
            [typeof(SupplierTransactionType)] = SupplierTransactionTypeMap,
        };

        /// <summary>
        /// Every call returns the same shared dictionary instance, exposed only through the
        /// read-only interface. An unregistered TEnum throws KeyNotFoundException here.
        /// </summary>
        public static IReadOnlyDictionary<TEnum, string> Map<TEnum>() where TEnum : struct, Enum
            => (Dictionary<TEnum, string>)Maps[typeof(TEnum)];

        /// <summary>التسمية العربية للقيمة، أو اسم العضو الافتراضي إن لم تُعرَّف تسمية.</summary>
        public static string ToLabel<TEnum>(this TEnum value) where TEnum : struct, Enum
            => Map<TEnum>().TryGetValue(value, out var label) ? label : value.ToString();

        /// <summary>
        /// تحويل نص عربي (أو اسم العضو الإنجليزي) إلى العضو الموافق،
        /// مع إرجاع القيمة الافتراضية عند فشل المطابقة بغض النظر عن حالة الأحرف.
        /// </summary>
        public static TEnum FromLabel<TEnum>(string? label) where TEnum : struct, Enum
        {
            // Null, empty or whitespace input gives default(TEnum), the value 0, for example
            // DeviceStatus.Inspection.
            if (string.IsNullOrWhiteSpace(label))
                return default;

            var trimmed = label.Trim();
            // The label comparison is exact and case-sensitive, applied after trimming. For
            // example, " جاري الصيانة " matches and returns InProgress.
            foreach (var kvp in Map<TEnum>())
            {
                if (kvp.Value == trimmed)
                    return kvp.Key;
            }

            // The ignoreCase argument lets "repaired" give Repaired. Numeric strings also parse,
            // for example "7" gives CustomerRejected.
            return Enum.TryParse<TEnum>(trimmed, true, out var parsed)
                ? parsed
                : default;
        }
    }
}
