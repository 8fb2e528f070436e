/*
 * Returns the stored user whose name matches the trimmed input and whose password verifies. It
 * returns null on blank input, an unknown name or a wrong password. An inactive account throws a
 * BusinessRuleException only after its password matches, so a wrong password for it still returns
 * null.
 */
using System.Text;
using Dralarix.Core.Entities;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;
using Dralarix.Core.Security;

namespace Dralarix.Services.Security;

public class AuthService : IAuthService
{
    private readonly Func<IUnitOfWork> _unitOfWorkFactory;

    public AuthService(Func<IUnitOfWork> unitOfWorkFactory)
    {
        _unitOfWorkFactory = unitOfWorkFactory;
    }

    public async Task<AppUser?> LoginAsync(string userName, string password, CancellationToken cancellationToken = default)
    {
        var name = userName.Trim();
        if (name.Length == 0 || password.Length == 0)
        {
            return null;
        }

        await using var unitOfWork = _unitOfWorkFactory();
        var user = await unitOfWork.Users.FirstOrDefaultAsync(u => u.UserName == name, cancellationToken);
        if (user is null || !VerifyPassword(password, user.Password))
        {
            return null;
        }
        if (!user.IsActive)
        {
            throw new BusinessRuleException("هذا الحساب موقوف، راجع مدير النظام");
        }
        return user;
    }

    /// <summary>
    /// Values that PasswordHasher recognises as hashes are checked through it. Any other stored
    /// value falls through to the direct comparisons below.
    /// </summary>
    private static bool VerifyPassword(string password, string stored)
    {
        if (PasswordHasher.IsHashed(stored))
        {
            return PasswordHasher.Verify(password, stored);
        }
        // Legacy accounts: the password is stored as plain text or as Base64.
        return stored == password || stored == Convert.ToBase64String(Encoding.UTF8.GetBytes(password));
    }
}
