/*
 * Records one money movement against a repair order, with its payment kind and method, defaulting
 * to cash and the local time of creation. IsDeleted and DeletedAt let it be flagged as deleted.
 */
using Dralarix.Core.Enums;

namespace Dralarix.Core.Entities;

/// <summary>معاملة مالية على جهاز صيانة.</summary>
public class DevicePayment : ISoftDeletable
{
    public int Id { get; set; }
    public int DeviceId { get; set; }
    public DeviceOrder Device { get; set; } = null!;

    public decimal Amount { get; set; }
    public PaymentType PaymentType { get; set; }
    public PaymentMethod PaymentMethod { get; set; } = PaymentMethod.Cash;
    public DateTime PaymentDate { get; set; } = DateTime.Now;

    public string? ReceivedBy { get; set; }

    public string? Notes { get; set; }

    public bool IsDeleted { get; set; }
    public DateTime? DeletedAt { get; set; }
}
