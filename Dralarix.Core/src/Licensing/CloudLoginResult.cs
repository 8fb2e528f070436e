
namespace Dralarix.Core.Licensing
{
    /// <summary>
    /// نتيجة تسجيل الدخول بترخيص سحابي.
    /// </summary>
    /// <param name="Success">هل نجح تسجيل الدخول</param>
    /// <param name="ErrorCode">رمز الخطأ</param>
    /// <param name="Message">رسالة تفصيلية</param>
    /// <param name="Session">الجلسة إذا نجح</param>
    /// <param name="IsOffline">هل النتيجة في الوضع غير المتصل</param>
    public record CloudLoginResult(bool Success, string? ErrorCode, string Message, CloudSession? Session = null, bool IsOffline = false)
    {
        /// <summary>
        /// هل الخطأ بسبب تعذّر الوصول إلى الخادم (شبكة/خادم غير متاح)
        /// فينبغي التحويل إلى الوضع غير المتصل.
        /// </summary>
        public bool IsNetworkFailure =>
            ErrorCode == "network";
    }
}
