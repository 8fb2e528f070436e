/*
 * Creates, edits and deletes suppliers and records their transactions, keeping each supplier's
 * CurrentBalance as the sum of transaction balance effects. Every public method opens its own unit
 * of work from the factory and disposes it on return. In this class only AddTransactionAsync
 * changes the stored balance, and GetStatementAsync rebuilds the history backwards from it. Rule
 * failures surface as BusinessRuleException with a message for the user.
 */
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;

namespace Dralarix.Services.Suppliers;

/// <summary>
/// Suppliers are the shop's vendors. Each transaction changes the supplier's
/// stored balance by its balance effect.
/// </summary>
public class SupplierService : ISupplierService
{
    private readonly Func<IUnitOfWork> _unitOfWorkFactory;

    public SupplierService(Func<IUnitOfWork> unitOfWorkFactory)
    {
        _unitOfWorkFactory = unitOfWorkFactory;
    }

    public async Task<Supplier> SaveSupplierAsync(Supplier supplier, CancellationToken cancellationToken = default)
    {
        var name = supplier.SupplierName.Trim();
        if (name.Length == 0)
        {
            throw new BusinessRuleException("أدخل اسم المورد");
        }

        await using var unitOfWork = _unitOfWorkFactory();
        Supplier entity;
        // Id 0 marks a new supplier, which is added empty and filled below. Any other Id must
        // match an existing row, or the save throws.
        if (supplier.Id == 0)
        {
            entity = new Supplier();
            await unitOfWork.Suppliers.AddAsync(entity, cancellationToken);
        }
        else
        {
            entity = await unitOfWork.Suppliers.GetByIdAsync(supplier.Id, cancellationToken)
                ?? throw new BusinessRuleException("المورد لم يعد موجوداً");
        }

        // Only these four fields are copied from the input, so an existing supplier's
        // CurrentBalance is never overwritten here.
        entity.SupplierName = name;
        entity.Phone = NullIfEmpty(supplier.Phone);
        entity.Address = NullIfEmpty(supplier.Address);
        entity.Notes = NullIfEmpty(supplier.Notes);

        await unitOfWork.CommitAsync(cancellationToken);
        return entity;
    }

    public async Task DeleteSupplierAsync(int supplierId, CancellationToken cancellationToken = default)
    {
        await using var unitOfWork = _unitOfWorkFactory();
        if (await unitOfWork.SupplierTransactions.AnyAsync(t => t.SupplierId == supplierId, cancellationToken))
        {
            throw new BusinessRuleException("لا يمكن حذف مورد له حركات مالية مسجلة");
        }

        var supplier = await unitOfWork.Suppliers.GetByIdAsync(supplierId, cancellationToken)
            ?? throw new BusinessRuleException("المورد لم يعد موجوداً");
        unitOfWork.Suppliers.Remove(supplier);
        await unitOfWork.CommitAsync(cancellationToken);
    }

    public async Task<SupplierTransaction> AddTransactionAsync(int supplierId, SupplierTransactionType type, decimal amount, string? invoiceNumber, string? notes, CancellationToken cancellationToken = default)
    {
        if (amount <= 0)
        {
            throw new BusinessRuleException("أدخل مبلغاً أكبر من صفر");
        }

        await using var unitOfWork = _unitOfWorkFactory();
        // Loading the supplier, adding the row and adjusting the balance all run inside
        // ExecuteInTransactionAsync, so they are grouped in one call.
        return await unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            var supplier = await unitOfWork.Suppliers.GetByIdAsync(supplierId, cancellationToken)
                ?? throw new BusinessRuleException("المورد لم يعد موجوداً");

            var transaction = new SupplierTransaction
            {
                SupplierId = supplier.Id,
                TransactionType = type,
                Amount = amount,
                TransactionDate = DateTime.Now,
                InvoiceNumber = NullIfEmpty(invoiceNumber),
                Notes = NullIfEmpty(notes)
            };
            await unitOfWork.SupplierTransactions.AddAsync(transaction, cancellationToken);

            // The balance moves by BalanceEffect rather than Amount, so the transaction type
            // decides the sign. Amount itself is always above zero.
            supplier.CurrentBalance += transaction.BalanceEffect;
            return transaction;
        }, cancellationToken);
    }

    public async Task<SupplierStatement> GetStatementAsync(int supplierId, CancellationToken cancellationToken = default)
    {
        await using var unitOfWork = _unitOfWorkFactory();
        var supplier = await unitOfWork.Suppliers.GetByIdAsync(supplierId, cancellationToken)
            ?? throw new BusinessRuleException("المورد لم يعد موجوداً");

        // Sorting by Id after date gives a fixed order for transactions that share a timestamp.
        var transactions = (await unitOfWork.SupplierTransactions.FindAsync(t => t.SupplierId == supplierId, cancellationToken))
            .OrderBy(t => t.TransactionDate)
            .ThenBy(t => t.Id)
            .ToList();

        // The stored balance is the source of truth; rows are replayed from the
        // opening balance (stored balance minus the history effect) to build the
        // running balance column.
        var historyEffect = transactions.Sum(t => t.BalanceEffect);
        // For example, a stored balance of 500 with effects +800 and −300 gives an opening of 0.
        // The rows then show 800 and 500, ending at the stored balance.
        var opening = supplier.CurrentBalance - historyEffect;

        var rows = new List<SupplierStatementRow>();
        var running = opening;
        foreach (var transaction in transactions)
        {
            running += transaction.BalanceEffect;
            // A zero effect counts as a non-purchase, so its Amount goes in the second amount
            // column.
            var isPurchase = transaction.BalanceEffect > 0;
            rows.Add(new SupplierStatementRow(
                transaction.TransactionDate,
                transaction.TransactionType.ToLabel(),
                transaction.InvoiceNumber,
                isPurchase ? transaction.Amount : 0,
                isPurchase ? 0 : transaction.Amount,
                running,
                transaction.Notes));
        }

        return new SupplierStatement(supplier.Id, supplier.SupplierName, supplier.Phone, opening, rows, supplier.CurrentBalance);
    }

    /// <summary>
    /// Whitespace-only text becomes null, and any other text is stored trimmed.
    /// </summary>
    private static string? NullIfEmpty(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
