/*
 * Carries a request to move a device to a new status, together with technician notes, the final
 * total, split payments, added order lines and the restock, refund and external-parts choices.
 */
using Dralarix.Core.Enums;

namespace Dralarix.Core.Models;

public class StatusUpdateRequest
{
    public int DeviceId { get; set; }
    public DeviceStatus NewStatus { get; set; }
    public string? TechnicalNotes { get; set; }
    public decimal FinalTotal { get; set; }
    public IReadOnlyList<PaymentPart> Payments { get; set; } = [];
    /// <summary>
    /// Computed from Payments on every read rather than stored, so an empty list gives 0, and parts
    /// of 50 and 30 give 80.
    /// </summary>
    public decimal PaymentNow => Payments.Sum(p => p.Amount);
    public int? TechnicianId { get; set; }
    public int WarrantyDays { get; set; }
    public IReadOnlyList<OrderLineInput> AddedLines { get; set; } = [];
    public bool AllowRemainingOnDelivery { get; set; }
    public bool RestockParts { get; set; }
    public bool RefundCustomer { get; set; }
    /// Disposition for external-part lines; null when none is given.
    public ExternalPartsDisposition? ExternalParts { get; set; }
}
