using Dralarix.Core.Entities;

namespace Dralarix.Core.Interfaces;

/// <summary>
/// Reads and writes the single settings record.
/// </summary>
public interface ISettingsService
{
    /// <summary>
    /// Pass forceRefresh as true to reload instead of reusing a cached copy.
    /// </summary>
    Task<AppSettings> GetAsync(bool forceRefresh = false, CancellationToken cancellationToken = default);

    Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default);
}
