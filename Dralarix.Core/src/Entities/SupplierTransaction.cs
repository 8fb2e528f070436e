/*
 * Records one dealing with a supplier by type and amount, with an optional invoice number. Its
 * signed balance effect means a purchase invoice of 100 adds 100, while a payment or return of 100
 * subtracts 100.
 */
using Dralarix.Core.Enums;

namespace Dralarix.Core.Entities;

public class SupplierTransaction
{
    public int Id { get; set; }
    public int SupplierId { get; set; }
    public SupplierTransactionType TransactionType { get; set; }
    public decimal Amount { get; set; }
    public DateTime TransactionDate { get; set; } = DateTime.Now;
    public string? InvoiceNumber { get; set; }
    public string? Notes { get; set; }

    public Supplier Supplier { get; set; } = null!;

    /// <summary>أثر المعاملة على رصيد المورد: فاتورة الشراء تزيده، وما سواها ينقصه.</summary>
    public decimal BalanceEffect => TransactionType == SupplierTransactionType.PurchaseInvoice
        ? Amount
        : -Amount;
}
