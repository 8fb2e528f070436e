namespace Dralarix.Core.Enums;

public enum DeviceStatus
{
    /// <summary>
    /// Values are stored as numbers; CustomerApproved and CustomerRejected were added after
    /// Delivered, so the numbers do not follow workflow order.
    /// </summary>
    Inspection = 0,
    AwaitingApproval = 1,
    InProgress = 2,
    Repaired = 3,
    Cancelled = 4,
    Delivered = 5,
    CustomerApproved = 6,
    CustomerRejected = 7
}
