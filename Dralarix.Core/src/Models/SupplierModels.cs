/*
 * Shapes a supplier's account statement: dated rows, each with a debit, a credit and a balance,
 * between an opening balance and a closing balance.
 */
namespace Dralarix.Core.Models;

public record SupplierStatementRow(DateTime Date, string Operation,
    string? Reference, decimal Debit, decimal Credit, decimal Balance, string? Notes);

public record SupplierStatement(int SupplierId, string SupplierName, string? Phone,
    decimal OpeningBalance, IReadOnlyList<SupplierStatementRow> Rows, decimal ClosingBalance);
