/*
 * Builds a financial report for a date range that covers whole days. It loads delivered devices,
 * waste, payments, general expenses, and commission or allowance transactions for the range from
 * one unit of work, along with the current non-service stock and supplier balances. It then sums
 * them into revenue and cost totals, a cash and electronic payment split, stock values, a
 * low-stock list, a trend series and per-invoice margins.
 */
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;

namespace Dralarix.Services.Reports;

/// <summary>
/// Computes the owner's figures over an arbitrary date range.
/// </summary>
public class ReportService : IReportService
{
    /// <summary>
    /// The factory is invoked once per report, and that unit of work is disposed when the report
    /// method returns.
    /// </summary>
    private readonly Func<IUnitOfWork> _unitOfWorkFactory;

    public ReportService(Func<IUnitOfWork> unitOfWorkFactory)
    {
        _unitOfWorkFactory = unitOfWorkFactory;
    }

    public async Task<FinancialReport> GetFinancialReportAsync(
        DateTime from, DateTime to, CancellationToken cancellationToken = default)
    {
        DateTime start = from.Date;
        // Example: from 5 Mar 14:30 and to 7 Mar 09:00 give start 5 Mar 00:00 and endExclusive 8
        // Mar 00:00, which covers three whole days. Equal dates give one day, and a to date
        // earlier than the from date throws.
        DateTime endExclusive = to.Date.AddDays(1);
        if (endExclusive <= start)
            throw new BusinessRuleException("تاريخ نهاية الفترة يسبق بدايتها");

        await using IUnitOfWork uow = _unitOfWorkFactory();

        var delivered = await uow.Devices.FindAsync(d =>
            d.Status == DeviceStatus.Delivered && d.DeliveredAt >= start && d.DeliveredAt < endExclusive,
            cancellationToken);

        var waste = await uow.WasteRecords.FindAsync(
            w => w.WasteDate >= start && w.WasteDate < endExclusive, cancellationToken);

        var payments = await uow.Payments.FindAsync(
            p => p.PaymentDate >= start && p.PaymentDate < endExclusive, cancellationToken);

        // Stock is not limited to the range. It reflects current quantities, with service items
        // dropped.
        var stock = (await uow.Inventory.GetAllAsync(cancellationToken))
            .Where(i => !i.IsService).ToList();

        var expenses = await uow.Repository<ShopExpense>().FindAsync(
            e => e.ExpenseDate >= start && e.ExpenseDate < endExclusive
                 && e.Kind == ExpenseKind.General, cancellationToken);

        var commissions = await uow.Repository<TechnicianTransaction>().FindAsync(
            t => (t.TransactionType == TechnicianTransactionType.Commission
                  || t.TransactionType == TechnicianTransactionType.Allowance)
                 && t.TransactionDate >= start && t.TransactionDate < endExclusive, cancellationToken);

        // Electronic payments are totalled here, and everything else is counted as cash by
        // subtracting this total from all payments.
        var network = payments.Where(p => p.PaymentMethod.IsElectronic());
        decimal networkTotal = network.Sum(p => p.Amount);

        // Labour revenue is net of discount. Supplier payables sum only positive current balances
        // and ignore the date range.
        var report = new FinancialReport
        {
            From = start,
            To = to.Date,

            DeliveredCount = delivered.Count,
            LaborRevenue = delivered.Sum(d => d.LaborCost - d.Discount),
            PartsSales = delivered.Sum(d => d.PartsCost),
            PartsCost = delivered.Sum(d => d.ShopCost),
            WasteLoss = waste.Sum(w => w.TotalLoss),
            ShopExpenses = expenses.Sum(e => e.Amount),
            Commissions = commissions.Sum(c => c.BalanceEffect),

            SupplierPayables = (await uow.Suppliers.GetAllAsync(cancellationToken))
                .Where(s => s.CurrentBalance > 0)
                .Sum(s => s.CurrentBalance)
        };

        report.Trend = BuildTrend(start, endExclusive, delivered, expenses, waste, commissions);

        report.NetworkReceived = networkTotal;
        report.CashReceived = payments.Sum(p => p.Amount) - networkTotal;

        report.StockCostValue = stock.Sum(i => i.Quantity * i.PurchasePrice);
        report.StockSaleValue = stock.Sum(i => i.Quantity * i.SellingPrice);
        report.LowStock = stock.Where(i => i.IsLowStock).OrderBy(i => i.Quantity).ToList();

        report.Invoices = delivered
            .OrderByDescending(d => d.DeliveredAt)
            .Select(d =>
            {
                decimal shopEarning = d.Total - d.ShopCost;
                // Example: a Total of 200 and a ShopCost of 150 give an earning of 50 and a margin
                // of 25.0. A zero total yields 0 instead of dividing by zero.
                decimal margin = d.Total == 0 ? 0 : Math.Round(shopEarning / d.Total * 100, 1);
                return new InvoiceAnalysisRow(d.Id, d.CustomerName, d.DeviceName, d.DeliveredAt,
                    d.Total, d.ShopCost, shopEarning, margin);
            })
            .ToList();

        return report;
    }

    /// <summary>
    /// One point per day, or per calendar month for ranges longer than 62 days. Every step in the
    /// range gets a point, including steps with no activity.
    /// </summary>
    private static IReadOnlyList<ProfitPoint> BuildTrend(
        DateTime start, DateTime endExclusive,
        IReadOnlyList<DeviceOrder> delivered,
        IReadOnlyList<ShopExpense> expenses,
        IReadOnlyList<WasteRecord> waste,
        IReadOnlyList<TechnicianTransaction> commissions)
    {
        // A range of exactly 62 days stays daily, while 63 days switches to monthly points.
        bool monthly = (endExclusive - start).TotalDays > 62;

        static DateTime StepOf(DateTime date, bool byMonth) =>
            byMonth ? new DateTime(date.Year, date.Month, 1) : date.Date;

        var points = new List<ProfitPoint>();

        // In monthly mode the first point starts on the first of the start month, but only records
        // inside the range were loaded, so earlier days add nothing to it.
        for (DateTime current = StepOf(start, monthly); current < endExclusive;
             current = monthly ? current.AddMonths(1) : current.AddDays(1))
        {
            // This relies on the delivered list holding only devices with a delivery date in
            // range. Each record is matched to the step its date normalises to.
            decimal revenue = delivered.Where(d => StepOf(d.DeliveredAt!.Value, monthly) == current)
                .Sum(d => d.LaborCost - d.Discount + d.PartsCost);

            decimal shopCost = delivered.Where(d => StepOf(d.DeliveredAt!.Value, monthly) == current)
                .Sum(d => d.ShopCost);

            decimal charges = expenses.Where(e => StepOf(e.ExpenseDate, monthly) == current).Sum(e => e.Amount)
                + waste.Where(w => StepOf(w.WasteDate, monthly) == current).Sum(w => w.TotalLoss)
                + commissions.Where(c => StepOf(c.TransactionDate, monthly) == current).Sum(c => c.BalanceEffect);

            // Profit for a step is its revenue minus shop cost, expenses, waste and commissions.
            // Labels read like 05/03 for daily points or 03/2024 for monthly ones.
            points.Add(new ProfitPoint(current, current.ToString(monthly ? "MM/yyyy" : "dd/MM"),
                revenue, revenue - shopCost - charges));
        }

        return points;
    }
}
