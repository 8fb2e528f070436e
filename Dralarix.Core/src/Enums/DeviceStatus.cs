namespace Dralarix.Core.Enums
{
    /// <summary>
    /// CustomerApproved and CustomerRejected were added after Delivered, so the numbers do not
    /// follow workflow order. Add new members at the end so existing numbers stay the same.
    /// </summary>
    public enum DeviceStatus
    {
        Inspection = 0,      // قيد الفحص المبدئي
        AwaitingApproval = 1, // تم الفحص وبانتظار موافقة العميل
        InProgress = 2,      // جاري الصيانة
        Repaired = 3,        // تم الإصلاح بنجاح
        Cancelled = 4,       // تم الإلغاء / تعذر الإصلاح
        Delivered = 5,       // تم التسليم للعميل
        CustomerApproved = 6, // تمت موافقة العميل على التسعير
        CustomerRejected = 7 // رفض العميل الصيانة
    }
}
