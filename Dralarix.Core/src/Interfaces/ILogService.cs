/*
 * Audit log contract: record an event by subject with optional details, and read back up to
 * maxCount recent entries.
 */
using Dralarix.Core.Entities;

namespace Dralarix.Core.Interfaces;

/// <summary>سجل تدقيق: من فعل ماذا ومتى.</summary>
public interface ILogService
{
    Task LogEventAsync(string subject, string? details = null, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AuditLog>> GetRecentAsync(int maxCount, CancellationToken cancellationToken = default);
}
