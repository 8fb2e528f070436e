using Dralarix.Core.Models;

namespace Dralarix.Core.Interfaces;

/// <summary>يدير جلسة واتساب: تسجيل الدخول وقراءة الحساب المسجّل.</summary>
public interface IWhatsAppSessionManager
{
    /// <summary>الحساب المسجّل حالياً، أو WhatsAppAccountInfo.NotLinked إن لم يكن هناك حساب.</summary>
    WhatsAppAccountInfo Account { get; }

    /// <summary>يفتح صفحة تسجيل الدخول.</summary>
    Task<WhatsAppAccountInfo> OpenForLoginAsync(CancellationToken cancellationToken = default);

    /// <summary>يتحقق من حالة الجلسة.</summary>
    Task<WhatsAppAccountInfo> CheckStatusAsync(CancellationToken cancellationToken = default);
}
