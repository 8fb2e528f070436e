/*
 * Resolves the session user, gates features by permission, and parses optional date strings for
 * the API endpoints.
 */
using Dralarix.Core.Entities;
using Dralarix.Core.Interfaces;

namespace Dralarix.Web.Api;

/// <summary>أدوات مشتركة لمسارات الـ API.</summary>
internal static class ApiCommon
{
    /// <summary>جلب المستخدم الحالي والتأكد من صلاحيته كالسطح المكتبي.</summary>
    public static AppUser User(IUserSession session) => session.CurrentUser ?? throw new UnauthorizedAccessException();

    public static void Demand(IUserSession session, Func<AppUser, bool> can, string feature)
    {
        var user = User(session);
        // Admins skip the predicate entirely; a missing user has already thrown inside User.
        if (!user.IsAdmin && !can(user))
            throw new UnauthorizedAccessException($"لا تملك صلاحية {feature}.");
    }

    /// <summary>
    /// Drops the time of day; null or unparseable text returns the fallback unchanged.
    /// </summary>
    public static DateTime ParseDate(string? value, DateTime fallback) =>
        DateTime.TryParse(value, out var d) ? d.Date : fallback;
}
