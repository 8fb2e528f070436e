/*
 * Reads the one application settings row through a context factory and keeps it in memory, so
 * later reads skip the database until a refresh is forced. Saving inserts or updates that row and
 * replaces the cached copy, and each call opens and disposes its own short-lived context.
 */
using Microsoft.EntityFrameworkCore;
using Dralarix.Core.Entities;
using Dralarix.Core.Interfaces;
using Dralarix.Data.Context;

namespace Dralarix.Data;

public class SettingsService : ISettingsService
{
    private readonly IDbContextFactory<AppDbContext> _contextFactory;
    /// <summary>
    /// Null until the first read or save; it holds whatever object was last loaded or passed to
    /// SaveAsync.
    /// </summary>
    private AppSettings? _cache;

    public SettingsService(IDbContextFactory<AppDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task<AppSettings> GetAsync(bool forceRefresh = false, CancellationToken cancellationToken = default)
    {
        if (_cache is not null && !forceRefresh)
            return _cache;

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var settings = await context.Settings
            .AsNoTracking()
            .OrderBy(s => s.Id)
            .FirstOrDefaultAsync(cancellationToken);

        // With no stored row, a default instance is cached and returned but not written to the
        // database.
        _cache = settings ?? new AppSettings();
        return _cache;
    }

    public async Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

        // An Id of 0 marks settings never saved, so they are inserted rather than looked up.
        var existing = settings.Id == 0
            ? null
            : await context.Settings.FirstOrDefaultAsync(s => s.Id == settings.Id, cancellationToken);

        if (existing is null)
            context.Settings.Add(settings);
        else
            context.Entry(existing).CurrentValues.SetValues(settings);

        await context.SaveChangesAsync(cancellationToken);
        // The cache is only replaced after SaveChangesAsync succeeds, so a failed save leaves the
        // previous settings cached.
        _cache = settings;
    }
}
