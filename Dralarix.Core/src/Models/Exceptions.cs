namespace Dralarix.Core.Models;

/// <summary>مخالفة لقاعدة عمل، رسالتها معروضة للمستخدم.</summary>
public class BusinessRuleException : Exception
{
    /// <summary>
    /// The message is shown to the user as is, so it must be readable text rather than technical
    /// detail.
    /// </summary>
    public BusinessRuleException(string message) : base(message) { }
}

/// <summary>
/// تعديل متزامن للبيانات نفسها من مستخدم آخر. رسالة واحدة موحّدة تدعو لإعادة المحاولة.
/// </summary>
public class ConcurrencyConflictException : BusinessRuleException
{
    /// <summary>
    /// This type derives from BusinessRuleException, so a catch for the base type also catches it.
    /// A handler meant only for conflicts must come before that catch.
    /// </summary>
    public ConcurrencyConflictException()
        : base("تم تعديل هذه البيانات من مستخدم آخر في اللحظة نفسها. أعد المحاولة") { }
}
