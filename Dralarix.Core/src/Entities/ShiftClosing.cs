/*
 * Stores the totals captured at a shift closing, split into cash, card and wallet receipts, plus
 * expenses and supplier payments paid out.
 */
namespace Dralarix.Core.Entities;

/// <summary>إقفال وردية — ملخص المقبوضات والمدفوعات الخارجة.</summary>
public class ShiftClosing
{
    public int Id { get; set; }
    public DateTime OpenedAt { get; set; }
    public DateTime ClosedAt { get; set; }
    public string ClosedBy { get; set; } = null!;

    public int PaymentsCount { get; set; }

    public decimal CashTotal { get; set; }
    public decimal CardTotal { get; set; }
    public decimal WalletTotal { get; set; }
    public decimal ExpensesTotal { get; set; }
    public decimal SupplierPaymentsTotal { get; set; }

    /// <summary>النقدي الصافي = النقدي − المدفوعات الخارجة.</summary>
    public decimal NetCash => CashTotal - TotalOut;

    /// <summary>
    /// Only cash is reduced by outgoings: with cash 500, card 200, wallet 100, expenses 50 and
    /// supplier payments 150, NetCash is 300 while TotalReceived stays 800.
    /// </summary>
    public decimal ElectronicTotal => CardTotal + WalletTotal;
    public decimal TotalReceived => CashTotal + ElectronicTotal;
    public decimal TotalOut => ExpensesTotal + SupplierPaymentsTotal;
    public string? Notes { get; set; }
}
