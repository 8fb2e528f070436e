namespace Dralarix.Core.Models;

/// <summary>
/// Customer message kinds, each rendered by BuildMessage.
/// </summary>
public enum WhatsAppTemplate
{
    DeviceReceived,
    RepairCompleted,
    RepairFailed,
    PickupReminder,
    Feedback,
    ApprovalRequest,
    AdditionalFault,
    /// <summary>A delivered or cancelled order: the closing message.</summary>
    OrderFinished,
}
