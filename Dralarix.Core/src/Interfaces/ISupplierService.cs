/*
 * Declares supplier operations: saving and deleting suppliers, building a supplier statement, and
 * adding a typed transaction with an amount, an optional invoice number and optional notes.
 */
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Models;

namespace Dralarix.Core.Interfaces;

public interface ISupplierService
{
    Task<Supplier> SaveSupplierAsync(Supplier supplier, CancellationToken cancellationToken = default);
    Task DeleteSupplierAsync(int supplierId, CancellationToken cancellationToken = default);
    Task<SupplierStatement> GetStatementAsync(int supplierId, CancellationToken cancellationToken = default);
    Task<SupplierTransaction> AddTransactionAsync(int supplierId, SupplierTransactionType type, decimal amount, string? invoiceNumber, string? notes, CancellationToken cancellationToken = default);
}
