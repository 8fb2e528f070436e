/*
 * Computes technician commission balances and statements from stored technician transactions, and
 * records payments to technicians. Each public method opens its own unit of work from the factory
 * and disposes it when done. A balance is always the sum of BalanceEffect over a technician's
 * transactions. The statement splits those transactions around a date window into an opening
 * balance, a running ledger and period totals, and adds delivered devices with their per-device
 * commission.
 */
using Dralarix.Core.Entities; using Dralarix.Core.Enums; using Dralarix.Core.Interfaces; using Dralarix.Core.Models;
namespace Dralarix.Services.Reports;
public class TechnicianAccountService : ITechnicianAccountService
{
    private readonly Func<IUnitOfWork> _unitOfWorkFactory; private readonly IUserSession _session;
    public TechnicianAccountService(Func<IUnitOfWork> unitOfWorkFactory, IUserSession session) { _unitOfWorkFactory = unitOfWorkFactory; _session = session; }

    public async Task<IReadOnlyList<TechnicianSummary>> GetTechniciansAsync(CancellationToken cancellationToken = default)
    {
        await using var unitOfWork = _unitOfWorkFactory();
        var users = await unitOfWork.Users.GetAllAsync(cancellationToken);
        var transactions = await unitOfWork.Repository<TechnicianTransaction>().GetAllAsync(cancellationToken);
        // Technicians with no transactions get no entry here, so GetValueOrDefault below gives
        // them a balance of 0.
        var balances = transactions.GroupBy(t => t.TechnicianId).ToDictionary(g => g.Key, g => g.Sum(t => t.BalanceEffect));
        // A user is listed if they earn commission or have any transaction history, so a user
        // whose commission was removed still appears while history remains. Active users come
        // first, then higher balances, then by name.
        return users.Where(u => u.HasCommission || balances.ContainsKey(u.Id))
            .Select(u => new TechnicianSummary(u.Id, u.Name, u.CommissionLabel, u.IsActive, balances.GetValueOrDefault(u.Id)))
            .OrderByDescending(t => t.IsActive).ThenByDescending(t => t.Balance).ThenBy(t => t.Name).ToList();
    }

    public async Task<TechnicianStatement> GetStatementAsync(int technicianId, DateTime from, DateTime to, CancellationToken cancellationToken = default)
    {
        // Both bounds are cut to whole days, and the end is the day after to, so all of that day
        // is included. If to is a day earlier than from, endExclusive equals start and the call
        // throws.
        var start = from.Date; var endExclusive = to.Date.AddDays(1);
        if (endExclusive <= start) throw new BusinessRuleException("تاريخ نهاية الفترة يسبق بدايتها");
        await using var unitOfWork = _unitOfWorkFactory();
        var technician = await unitOfWork.Users.GetByIdAsync(technicianId, cancellationToken)
            ?? throw new BusinessRuleException("الفني لم يعد موجوداً");
        // Sorting by Id after date keeps the running balance stable when two transactions share a
        // timestamp.
        var all = (await unitOfWork.Repository<TechnicianTransaction>().FindAsync(t => t.TechnicianId == technicianId, cancellationToken))
            .OrderBy(t => t.TransactionDate).ThenBy(t => t.Id).ToList();
        var opening = all.Where(t => t.TransactionDate < start).Sum(t => t.BalanceEffect);
        var inPeriod = all.Where(t => t.TransactionDate >= start && t.TransactionDate < endExclusive).ToList();

        var running = opening; var ledger = new List<TechnicianLedgerRow>();
        foreach (var transaction in inPeriod)
        {
            // With an opening of 100 and effects of +50 then -30, the rows show 150 then 120.
            running += transaction.BalanceEffect;
            // Only commissions fill the accrual column; reversals and payments both put their
            // Amount in the other column.
            var accrual = transaction.TransactionType == TechnicianTransactionType.Commission;
            ledger.Add(new TechnicianLedgerRow(
                transaction.TransactionDate,
                transaction.TransactionType switch { TechnicianTransactionType.Commission => "استحقاق عمولة", TechnicianTransactionType.CommissionReversal => "عكس عمولة", _ => "تسديد للفني" },
                transaction.DeviceId,
                accrual ? transaction.Amount : 0,
                accrual ? 0 : transaction.Amount,
                running, transaction.Notes));
        }

        // تفصيل الأجهزة: مستحقات الفترة من المعاملات، وقيمة الصيانة من الأجهزة المسلّمة في الفترة.
        var commissionByDevice = all.Where(t => t.TransactionType != TechnicianTransactionType.Payment && t.DeviceId is not null)
            .GroupBy(t => t.DeviceId!.Value).ToDictionary(g => g.Key, g => g.Sum(t => t.BalanceEffect));
        // Per-device commission is taken from all transactions, not only those in the period, with
        // reversals netted in. Labor value is floored at zero, so a labor cost of 200 with a
        // discount of 250 shows 0.
        var devices = (await unitOfWork.Devices.FindAsync(
                d => d.TechnicianId == technicianId && d.Status == DeviceStatus.Delivered && d.DeliveredAt >= start && d.DeliveredAt < endExclusive, cancellationToken))
            .OrderByDescending(d => d.DeliveredAt)
            .Select(d => new TechnicianDeviceRow(d.Id, d.CustomerName, d.DeviceName, d.DeliveredAt,
                Math.Max(0, d.LaborCost - d.Discount), commissionByDevice.GetValueOrDefault(d.Id)))
            .ToList();

        // This covers every transaction, so it is the current balance rather than the balance at
        // the end of the period.
        var balance = all.Sum(t => t.BalanceEffect);
        var summary = new TechnicianSummary(technician.Id, technician.Name, technician.CommissionLabel, technician.IsActive, balance);
        // Period accruals are net of reversals, payments are summed by Amount, and the ledger is
        // reversed so the newest row comes first.
        return new TechnicianStatement(summary, start, to.Date, opening,
            inPeriod.Where(t => t.TransactionType != TechnicianTransactionType.Payment).Sum(t => t.BalanceEffect),
            inPeriod.Where(t => t.TransactionType == TechnicianTransactionType.Payment).Sum(t => t.Amount), balance, devices,
            ledger.AsEnumerable().Reverse().ToList());
    }

    public async Task PayAsync(int technicianId, decimal amount, string? notes, string userName, CancellationToken cancellationToken = default)
    {
        _session.Demand(u => u.CanViewFinancials, "تسديد عمولات الفنيين");
        // Math.Round rounds half to even, so 0.4 and 0.5 both become 0 and are rejected, and 2.5
        // is stored as 2.
        if (Math.Round(amount, 0) <= 0) throw new BusinessRuleException("أدخل مبلغاً أكبر من صفر");
        await using var unitOfWork = _unitOfWorkFactory();
        if (await unitOfWork.Users.GetByIdAsync(technicianId, cancellationToken) is null)
            throw new BusinessRuleException("الفني لم يعد موجوداً");
        await unitOfWork.Repository<TechnicianTransaction>().AddAsync(new TechnicianTransaction
        {
            TechnicianId = technicianId, TransactionType = TechnicianTransactionType.Payment,
            Amount = Math.Round(amount, 0), TransactionDate = DateTime.Now,
            Notes = string.IsNullOrWhiteSpace(notes) ? "تسديد عمولات" : notes.Trim(), CreatedBy = userName,
        }, cancellationToken);
        // The payment is not saved until this commit.
        await unitOfWork.CommitAsync(cancellationToken);
    }
}
