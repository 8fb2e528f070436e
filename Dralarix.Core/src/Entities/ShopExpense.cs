namespace Dralarix.Core.Entities;

/// <summary>نوع المصروف.</summary>
public enum ExpenseKind
{
    /// <summary>مصروف عام.</summary>
    General = 0,

    /// <summary>شراء مباشر.</summary>
    DirectPurchase = 1,
}

/// <summary>مصروف محل داخل وردية.</summary>
public class ShopExpense
{
    public int Id { get; set; }
    public string Description { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public DateTime ExpenseDate { get; set; } = DateTime.Now;

    /// <summary>اسم العرض — نفس نمط ShiftClosing.ClosedBy.</summary>
    public string? CreatedBy { get; set; }

    /// <summary>
    /// Null until the expense is assigned to a closed shift.
    /// </summary>
    public int? ShiftClosingId { get; set; }

    public ExpenseKind Kind { get; set; } = ExpenseKind.General;

    /// <summary>
    /// Set when a purchase relates to a specific repair order.
    /// </summary>
    public int? DeviceId { get; set; }
}
