/*
 * Supplier transaction kinds; only PurchaseInvoice raises the balance, and the others lower it.
 */
namespace Dralarix.Core.Enums;

public enum SupplierTransactionType
{
    PurchaseInvoice = 0,
    CashPayment = 1,
    PurchaseReturn = 2
}
