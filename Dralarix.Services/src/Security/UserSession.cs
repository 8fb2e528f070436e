/*
 * Keeps the one signed-in user of the local application and raises CurrentUserChanged whenever it
 * is set, cleared or replaced by a refreshed copy of the same account, so listeners can re-read
 * the user and permissions. Permission checks go through Can and Demand, which deny everything
 * while nobody is signed in.
 */
using Dralarix.Core.Entities;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;

namespace Dralarix.Services.Security;

/// <summary>
/// جلسة المستخدم الواحد في التطبيق المحلي
/// </summary>
public class UserSession : IUserSession
{
    public AppUser? CurrentUser { get; private set; }

    public bool IsAuthenticated => CurrentUser != null;

    public string UserName => CurrentUser?.UserName ?? string.Empty;

    public void SignIn(AppUser user)
    {
        CurrentUser = user;
        CurrentUserChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SignOut()
    {
        CurrentUser = null;
        CurrentUserChanged?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? CurrentUserChanged;

    public bool Can(Func<AppUser, bool> permission) => CurrentUser != null && CurrentUser.Has(permission);

    public void Demand(Func<AppUser, bool> permission, string action)
    {
        if (!Can(permission))
            throw new BusinessRuleException("لا تملك صلاحية " + action);
    }

    /// <summary>
    /// Ignores users other than the current one; with user 5 signed in, refreshing user 7 changes
    /// nothing and raises no event.
    /// </summary>
    public void Refresh(AppUser user)
    {
        if (CurrentUser == null || CurrentUser.Id != user.Id)
            return;

        CurrentUser = user;
        CurrentUserChanged?.Invoke(this, EventArgs.Empty);
    }
}
