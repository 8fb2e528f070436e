namespace Dralarix.Core.Entities;

/// <summary>نوع معاملة مالية لفني.</summary>
public enum TechnicianTransactionType
{
    /// <summary>عمولة جهاز مسلّم.</summary>
    Commission = 0,

    /// <summary>صرف مبلغ للفني — يخفض الرصيد الحالي.</summary>
    Payment = 1,

    /// <summary>عكس عمولة سابقة — يخفض الرصيد الحالي.</summary>
    CommissionReversal = 2,

    /// <summary>بدل يُستحق للفني — يزيد الرصيد الحالي كالعمولة.</summary>
    Allowance = 3,
}

public class TechnicianTransaction
{
    public int Id { get; set; }
    public int TechnicianId { get; set; }
    public TechnicianTransactionType TransactionType { get; set; }
    public decimal Amount { get; set; }
    public DateTime TransactionDate { get; set; } = DateTime.Now;
    /// <summary>
    /// Links a commission or its reversal to the device it came from; null for plain payments.
    /// </summary>
    public int? DeviceId { get; set; }
    public string? Notes { get; set; }
    public string? CreatedBy { get; set; }

    public AppUser Technician { get; set; } = null!;

    /// <summary>رصيد الفني يزيد بالعمولة والبدل، وينقص بالدفع والعكس.</summary>
    public decimal BalanceEffect => TransactionType is TechnicianTransactionType.Commission or TechnicianTransactionType.Allowance ? Amount : -Amount;
}
