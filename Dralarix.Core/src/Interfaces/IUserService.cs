/*
 * Declares user management: saving a user with an optional new password, deleting a user given the
 * current user's id, toggling active status, and resetting a password.
 */
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;

namespace Dralarix.Core.Interfaces;

public interface IUserService
{
    Task<AppUser> SaveUserAsync(AppUser user, string? newPassword, CancellationToken cancellationToken = default);
    Task DeleteUserAsync(int userId, int currentUserId, CancellationToken cancellationToken = default);
    Task SetActiveAsync(int userId, bool isActive, CancellationToken cancellationToken = default);
    Task ResetPasswordAsync(int userId, string newPassword, CancellationToken cancellationToken = default);
}
