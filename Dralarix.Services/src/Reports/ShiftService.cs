/*
 * Tracks the shop's current cash shift. The open shift runs from the latest closing's ClosedAt, or
 * from midnight today if there is none, up to now. Its totals are recomputed on every call from
 * device payments, supplier cash payments and shop expenses not yet attached to a closing. Each
 * public method opens its own unit of work from the factory. Adding or deleting expenses and
 * closing the shift first pass the CanCloseShift permission check. Closing builds the same totals
 * inside a transaction, saves them as a ShiftClosing, and then stamps the open expenses with its
 * Id.
 */
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;

namespace Dralarix.Services.Reports;

public class ShiftService : IShiftService
{
    /// <summary>
    /// Action label passed to every permission check in this class.
    /// </summary>
    private const string Action = "تقفيل الوردية";
    private readonly Func<IUnitOfWork> _unitOfWorkFactory;
    private readonly IUserSession _session;

    public ShiftService(Func<IUnitOfWork> unitOfWorkFactory, IUserSession session)
    {
        _unitOfWorkFactory = unitOfWorkFactory;
        _session = session;
    }

    public async Task<ShiftSnapshot> GetOpenShiftAsync(CancellationToken cancellationToken = default)
    {
        await using var unitOfWork = _unitOfWorkFactory();
        var (totals, expenses) = await BuildOpenShiftAsync(unitOfWork, DateTime.Now, cancellationToken);
        return new ShiftSnapshot { Totals = totals, Expenses = expenses };
    }

    public async Task AddExpenseAsync(decimal amount, string description, string userName,
        CancellationToken cancellationToken = default)
    {
        // The permission check runs before the amount and description are validated.
        _session.Demand(u => u.CanCloseShift, Action);

        // Zero and negative amounts are rejected, and so is a blank or whitespace-only
        // description. The stored description is trimmed.
        if (amount <= 0)
            throw new BusinessRuleException("أدخل مبلغ المصروف");
        if (string.IsNullOrWhiteSpace(description))
            throw new BusinessRuleException("أدخل بيان المصروف");

        await using var unitOfWork = _unitOfWorkFactory();
        await unitOfWork.Repository<ShopExpense>().AddAsync(new ShopExpense
        {
            Amount = amount,
            Description = description.Trim(),
            ExpenseDate = DateTime.Now,
            CreatedBy = userName
        }, cancellationToken);
        await unitOfWork.CommitAsync(cancellationToken);
    }

    public async Task DeleteExpenseAsync(int expenseId, CancellationToken cancellationToken = default)
    {
        _session.Demand(u => u.CanCloseShift, Action);

        await using var unitOfWork = _unitOfWorkFactory();
        var repository = unitOfWork.Repository<ShopExpense>();
        var expense = await repository.GetByIdAsync(expenseId, cancellationToken)
            ?? throw new BusinessRuleException("المصروف لم يعد موجوداً");
        // Only expenses of the open shift can be deleted. Once an expense carries a
        // ShiftClosingId, it belongs to a closed shift's totals.
        if (expense.ShiftClosingId is not null)
            throw new BusinessRuleException("لا يمكن حذف مصروف من وردية مقفلة");

        repository.Remove(expense);
        await unitOfWork.CommitAsync(cancellationToken);
    }

    public async Task<ShiftClosing> CloseShiftAsync(string userName, string? notes,
        CancellationToken cancellationToken = default)
    {
        _session.Demand(u => u.CanCloseShift, Action);

        await using var unitOfWork = _unitOfWorkFactory();

        // The transaction means a crash mid-close cannot leave a closing row
        // behind that points at no expenses (or the other way round)
        return await unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            // One timestamp serves as both the query upper bound and ClosedAt. Example: a payment
            // at exactly 14:00:00, closed at 14:00:00, counts here because the bound is <= now.
            // The next shift starts at openedAt 14:00:00 and uses > openedAt, so that payment is
            // excluded there and never counted twice.
            var now = DateTime.Now;
            var (closing, expenses) = await BuildOpenShiftAsync(unitOfWork, now, cancellationToken);

            // A shift with no payments and a zero TotalOut has nothing to close.
            if (closing.PaymentsCount == 0 && closing.TotalOut == 0)
                throw new BusinessRuleException("لا توجد حركة في الوردية الحالية لإقفالها");

            closing.ClosedAt = now;
            closing.ClosedBy = userName;
            closing.Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();

            await unitOfWork.Repository<ShiftClosing>().AddAsync(closing, cancellationToken);
            await unitOfWork.CommitAsync(cancellationToken);

            // This uses the same filter as the expense query in BuildOpenShiftAsync, so the
            // expenses stamped are the ones included in ExpensesTotal.
            var fresh = await unitOfWork.Repository<ShopExpense>().FindTrackedAsync(
                e => e.ShiftClosingId == null && e.ExpenseDate <= now, cancellationToken);
            foreach (var expense in fresh)
                expense.ShiftClosingId = closing.Id;

            return closing;
        }, cancellationToken);
    }

    public async Task<IReadOnlyList<ShiftClosing>> GetHistoryAsync(int take,
        CancellationToken cancellationToken = default)
    {
        await using var unitOfWork = _unitOfWorkFactory();
        var all = await unitOfWork.Repository<ShiftClosing>().GetAllAsync(cancellationToken);
        // All closings are loaded and sorted in memory, newest first. A take of zero gives an
        // empty list.
        return all.OrderByDescending(s => s.ClosedAt).Take(take).ToList();
    }

    /// <summary>Totals are rebuilt from the payment tables instead of a stored running total</summary>
    private static async Task<(ShiftClosing Totals, IReadOnlyList<ShopExpense> Expenses)> BuildOpenShiftAsync(
        IUnitOfWork unitOfWork, DateTime now, CancellationToken cancellationToken)
    {
        // The most recent ClosedAt marks where the open shift begins.
        var lastClosing = (await unitOfWork.Repository<ShiftClosing>().GetAllAsync(cancellationToken))
            .OrderByDescending(s => s.ClosedAt)
            .FirstOrDefault();
        // With no previous closing, the first shift starts at midnight today, so earlier payments
        // are never counted.
        var openedAt = lastClosing?.ClosedAt ?? DateTime.Today;

        var payments = await unitOfWork.Payments.FindAsync(
            p => p.PaymentDate > openedAt && p.PaymentDate <= now, cancellationToken);
        var supplierPayments = await unitOfWork.SupplierTransactions.FindAsync(
            t => t.TransactionType == SupplierTransactionType.CashPayment
                 && t.TransactionDate > openedAt && t.TransactionDate <= now, cancellationToken);
        // Expenses are selected by having no closing rather than by the openedAt window. An
        // unclosed expense dated before openedAt is still included.
        var expenses = (await unitOfWork.Repository<ShopExpense>().FindAsync(
                e => e.ShiftClosingId == null && e.ExpenseDate <= now, cancellationToken))
            .OrderByDescending(e => e.ExpenseDate)
            .ToList();

        // The ShiftClosing built here is unsaved. GetOpenShiftAsync returns it as a preview, and
        // CloseShiftAsync persists it.
        var totals = new ShiftClosing
        {
            OpenedAt = openedAt,
            ClosedAt = now,
            PaymentsCount = payments.Count,
            CashTotal = SumBy(payments, PaymentMethod.Cash),
            CardTotal = SumBy(payments, PaymentMethod.Card),
            WalletTotal = SumBy(payments, PaymentMethod.Wallet),
            ExpensesTotal = expenses.Sum(e => e.Amount),
            SupplierPaymentsTotal = supplierPayments.Sum(t => t.Amount)
        };

        return (totals, expenses);
    }

    /// <summary>
    /// Only payments with the given method are summed. An empty or non-matching set gives 0.
    /// </summary>
    private static decimal SumBy(IEnumerable<DevicePayment> payments, PaymentMethod method) =>
        payments.Where(p => p.PaymentMethod == method).Sum(p => p.Amount);
}
