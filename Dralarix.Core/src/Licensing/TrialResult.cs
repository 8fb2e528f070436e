
namespace Dralarix.Core.Licensing
{
    /// <summary>
    /// نتيجة التحقق من الفترة التجريبية.
    /// </summary>
    /// <param name="Status">الحالة</param>
    /// <param name="DaysLeft">أيام متبقية</param>
    /// <param name="Message">رسالة</param>
    public record TrialResult(TrialStatus Status, int DaysLeft, string Message)
    {
        /// <summary>
        /// هل النسخة التجريبية مسموح بتشغيل البرنامج فيها
        /// </summary>
        /// <returns>true إذا كانت النسخة التجريبية مسموح بتشغيل البرنامج فيها</returns>
        public bool Allowed => Status == TrialStatus.Active;
    }
}
