namespace Dralarix.Core.Enums;

public enum AuditAction
{
    Modified = 0,
    Deleted = 1,
    /// <summary>
    /// Covers actions that are neither a row modification nor a deletion.
    /// </summary>
    Event = 2,
    /// <summary>A new row.</summary>
    Created = 3
}
