using Dralarix.Core.Entities;
using Dralarix.Core.Enums;

namespace Dralarix.Core.Interfaces;

/// <summary>جلسة المستخدم الحالية وصلاحياته لهذا التشغيل.</summary>
public interface IUserSession
{
    /// <summary>
    /// Null until SignIn is called.
    /// </summary>
    AppUser? CurrentUser { get; }
    bool IsAuthenticated { get; }
    /// <summary>
    /// Acting user's name, passed on to services that take userName.
    /// </summary>
    string UserName { get; }

    void SignIn(AppUser user);
    void SignOut();

    /// <summary>هل يملك الصلاحية المعطاة؟</summary>
    bool Can(Func<AppUser, bool> permission);

    /// <summary>يشترط تحقق الصلاحية قبل الإجراء.</summary>
    void Demand(Func<AppUser, bool> permission, string action);

    /// <summary>تحديث المستخدم الحالي.</summary>
    void Refresh(AppUser user);

    /// <summary>
    /// Raised when the current user is signed in, signed out or refreshed.
    /// </summary>
    event EventHandler? CurrentUserChanged;
}
