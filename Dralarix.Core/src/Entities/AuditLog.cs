/*
 * Describes one audit entry: local time of the event, acting user, action kind, affected entity
 * name and key, and the changes as free text.
 */
using Dralarix.Core.Enums;

namespace Dralarix.Core.Entities;

public class AuditLog
{
    public int Id { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public string? UserName { get; set; }
    public AuditAction Action { get; set; }
    public string EntityName { get; set; } = string.Empty;
    public string? EntityKey { get; set; }
    public string? Changes { get; set; }
}
