/*
 * Writes audit-log rows for events not tied to a data change and reads the newest rows back. Each
 * call opens and disposes its own context from the factory. The user session supplies the name
 * recorded on an event, and AuditTrail.SystemUser is used instead when that name is blank.
 */
using Microsoft.EntityFrameworkCore;
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Interfaces;
using Dralarix.Data.Context;

namespace Dralarix.Data;

/// <summary>
/// Persists activity log entries.
/// </summary>
public class LogService : ILogService
{
    private readonly IDbContextFactory<AppDbContext> _contextFactory;
    private readonly IUserSession _session;

    public LogService(IDbContextFactory<AppDbContext> contextFactory, IUserSession session)
    {
        _contextFactory = contextFactory;
        _session = session;
    }

    /// <summary>
    /// Records a non-data event (sign-in, printing, configuration change) in the log.
    /// </summary>
    public async Task LogEventAsync(string subject, string? details = null, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // The subject goes into EntityName, and the details, after AuditTrail.Truncate, go into
        // Changes. Id and Timestamp are not set here.
        context.AuditLogs.Add(new AuditLog
        {
            UserName = string.IsNullOrWhiteSpace(_session.UserName) ? AuditTrail.SystemUser : _session.UserName,
            Action = AuditAction.Event,
            EntityName = subject,
            Changes = AuditTrail.Truncate(details)
        });
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Returns the most recent log entries first.
    /// </summary>
    public async Task<IReadOnlyList<AuditLog>> GetRecentAsync(int maxCount, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Ordered newest first by Id, the identity value, not by Timestamp. Rows come back
        // untracked, and maxCount caps how many are returned.
        return await context.AuditLogs.AsNoTracking()
            .OrderByDescending(l => l.Id)
            .Take(maxCount)
            .ToListAsync(cancellationToken);
    }
}
