/*
 * Checks a user name and password, yielding the matching user or null.
 */
using Dralarix.Core.Entities;

namespace Dralarix.Core.Interfaces;

public interface IAuthService
{
    Task<AppUser?> LoginAsync(string userName, string password, CancellationToken cancellationToken = default);
}
