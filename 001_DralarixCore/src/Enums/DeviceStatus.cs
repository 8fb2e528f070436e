namespace Dralarix.Core.Enums
{
    /// <summary>
    /// Members have no explicit values, so each takes its position as its number. Add new members
    /// at the end so existing numbers stay the same.
    /// </summary>
    public enum DeviceStatus
    {
        Inspection,          // قيد الفحص المبدئي
        AwaitingApproval,    // تم الفحص وبانتظار موافقة العميل
        InProgress,          // جاري الصيانة
        Repaired,            // تم الإصلاح بنجاح
        Cancelled,           // تم الإلغاء / تعذر الإصلاح
        Delivered,           // تم التسليم للعميل
        CustomerApproved,    // تمت موافقة العميل على التسعير
        CustomerRejected     // رفض العميل الصيانة
    }
}
