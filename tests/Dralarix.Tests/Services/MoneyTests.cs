/*
 * Tests the money side of the shop through its services: closing a shift, the financial report and
 * technician accounts. Each test opens its own shop host. Helpers then write delivered orders and
 * technician transactions straight through a unit of work, so the test starts from a known state
 * without going through order rules. Then the test calls the service and checks the totals it
 * computes. The numbers in each assertion are traced back to the amounts written earlier in the
 * same test.
 */
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;
using Microsoft.Extensions.DependencyInjection;

namespace Dralarix.Tests.Services;

/// <summary>Shift closing, the financial report and technician accounts through their services.</summary>
public class MoneyTests
{
    /// <summary>
    /// A delivered order with its payments, written as the order service (not written yet) would
    /// leave it.
    /// </summary>
    private static async Task<DeviceOrder> DeliveredAsync(IServiceProvider services, decimal labor, decimal parts, decimal shopCost,
        decimal discount = 0, DateTime? deliveredAt = null, int? technicianId = null, params (decimal Amount, PaymentMethod Method)[] payments)
    {
        // Total is labor plus parts minus discount. With 500, 300 and a discount of 50 it comes to
        // 750, the amount paid in the report test. ShopCost is kept outside Total and is what the
        // report later treats as cost.
        var order = new DeviceOrder
        {
            DeviceName = "iPhone 13", CustomerName = "أحمد", Status = DeviceStatus.Delivered, DeliveredAt = deliveredAt ?? DateTime.Now,
            LaborCost = labor, PartsCost = parts, ShopCost = shopCost, Discount = discount, Total = labor + parts - discount, TechnicianId = technicianId
        };
        // Every payment is tagged FinalDelivery. The shift and report totals below are checked
        // against these amounts, grouped by their method.
        foreach (var (amount, method) in payments)
            order.Payments.Add(new DevicePayment { Amount = amount, PaymentMethod = method, PaymentType = PaymentType.FinalDelivery });
        // The order and its payments are added in one unit of work and committed before returning.
        // The caller can then use the order's Id and any service reads it as already delivered.
        await using var uow = services.UnitOfWork();
        await uow.Devices.AddAsync(order);
        await uow.CommitAsync();
        return order;
    }

    /// <summary>
    /// Writes a technician transaction directly, with no service rule in the way. A test can date
    /// it freely, for example ten days back, to build an opening balance before a statement period.
    /// </summary>
    private static async Task CommissionAsync(IServiceProvider services, int technicianId, TechnicianTransactionType type, decimal amount,
        DateTime date, int? deviceId = null)
    {
        await using var uow = services.UnitOfWork();
        await uow.Repository<TechnicianTransaction>().AddAsync(new TechnicianTransaction
            { TechnicianId = technicianId, TransactionType = type, Amount = amount, TransactionDate = date, DeviceId = deviceId });
        await uow.CommitAsync();
    }

    /// <summary>
    /// The technician is saved through IUserService with password "pass1", so it gets an Id and can
    /// later be signed in. Its commission settings (fixed amount, 100) are not what the tests'
    /// commission figures come from; those are written with CommissionAsync.
    /// </summary>
    private static Task<AppUser> TechnicianAsync(IServiceProvider services) => services.GetRequiredService<IUserService>()
        .SaveUserAsync(new AppUser { Name = "فني", UserName = "tech", CommissionType = CommissionType.FixedAmount, CommissionValue = 100 }, "pass1");

    [Fact]
    public async Task A_shift_is_closed_with_its_totals_per_payment_method_expenses_and_supplier_payments()
    {
        await using var services = await TestHost.OpenShopAsync();
        var shifts = services.GetRequiredService<IShiftService>();
        // The three payments add up to the order's 1500 and split it across cash, card and wallet.
        // They give the three per-method totals and the payment count of 3 checked after closing.
        await DeliveredAsync(services, 1500, 0, 0, payments: [(1000, PaymentMethod.Cash), (300, PaymentMethod.Card), (200, PaymentMethod.Wallet)]);
        // The description is padded with spaces; the next assertion shows that it is stored
        // trimmed.
        await shifts.AddExpenseAsync(50, " شاي ", "admin");
        var supplier = await services.GetRequiredService<ISupplierService>().SaveSupplierAsync(new Supplier { SupplierName = "مورد" });
        // A cash payment to a supplier is expected to show up in the open shift as money going
        // out, beside the expense.
        await services.GetRequiredService<ISupplierService>().AddTransactionAsync(supplier.Id, SupplierTransactionType.CashPayment, 400, null, null);
        Assert.Equal("شاي", Assert.Single((await shifts.GetOpenShiftAsync()).Expenses).Description);

        var closed = await shifts.CloseShiftAsync("admin", " نهاية اليوم ");

        // NetCash 550 is 1000 cash minus 50 expenses minus 400 supplier payments; card and wallet
        // money is left out of it. The closing notes are stored trimmed.
        Assert.Equal((3, 1000m, 300m, 200m, 50m, 400m, 550m, "نهاية اليوم"),
            (closed.PaymentsCount, closed.CashTotal, closed.CardTotal, closed.WalletTotal, closed.ExpensesTotal,
             closed.SupplierPaymentsTotal, closed.NetCash, closed.Notes));
        Assert.Equal(closed.Id, Assert.Single(await shifts.GetHistoryAsync(10)).Id);
        // After closing, asking for the open shift gives a fresh one with zero payments, zero
        // money out and no expenses. This shows the closed shift's movements do not carry over.
        var next = await shifts.GetOpenShiftAsync();
        Assert.Equal((0, 0m), (next.Totals.PaymentsCount, next.Totals.TotalOut));
        Assert.Empty(next.Expenses);
    }

    [Fact]
    public async Task A_shift_without_movement_is_not_closed_and_only_open_expenses_are_deleted()
    {
        await using var services = await TestHost.OpenShopAsync();
        var shifts = services.GetRequiredService<IShiftService>();
        // A brand-new shift with no payments or expenses is refused when closed with empty notes.
        await Assert.ThrowsAsync<BusinessRuleException>(() => shifts.CloseShiftAsync("admin", ""));
        // An expense needs a positive amount and a non-blank description. Zero and a single space
        // are both refused.
        await Assert.ThrowsAsync<BusinessRuleException>(() => shifts.AddExpenseAsync(0, "شاي", "admin"));
        await Assert.ThrowsAsync<BusinessRuleException>(() => shifts.AddExpenseAsync(10, " ", "admin"));

        await shifts.AddExpenseAsync(50, "شاي", "admin");
        var tea = Assert.Single((await shifts.GetOpenShiftAsync()).Expenses);
        // One expense is enough movement for the shift to be closed.
        await shifts.CloseShiftAsync("admin", "");
        await shifts.AddExpenseAsync(20, "ماء", "admin");
        // The first expense now belongs to a closed shift, so deleting it is refused. The expense
        // added to the new open shift can still be deleted.
        await Assert.ThrowsAsync<BusinessRuleException>(() => shifts.DeleteExpenseAsync(tea.Id));
        await shifts.DeleteExpenseAsync(Assert.Single((await shifts.GetOpenShiftAsync()).Expenses).Id);
        Assert.Empty((await shifts.GetOpenShiftAsync()).Expenses);
        // A user signed in with only a user name has no permission flags set, and adding an
        // expense under that session is refused.
        services.GetRequiredService<IUserSession>().SignIn(new AppUser { UserName = "clerk" });
        await Assert.ThrowsAsync<BusinessRuleException>(() => shifts.AddExpenseAsync(10, "شاي", "clerk"));
    }

    [Fact]
    public async Task The_financial_report_adds_up_revenue_payables_cost_of_goods_expenses_commissions_and_net_profit()
    {
        await using var services = await TestHost.OpenShopAsync();
        var tech = await TechnicianAsync(services);
        // Order one: labor 500 + parts 300 − discount 50 = total 750, paid in cash, with a shop
        // cost of 200. Its invoice row is checked at the end.
        var order = await DeliveredAsync(services, 500, 300, 200, discount: 50, payments: [(750, PaymentMethod.Cash)]);
        await DeliveredAsync(services, 200, 0, 0, payments: [(200, PaymentMethod.Card)]);
        // Delivered yesterday, so it falls outside a report run for today only and its 900 adds to
        // no figure below.
        await DeliveredAsync(services, 900, 0, 0, deliveredAt: DateTime.Today.AddDays(-1));
        await services.GetRequiredService<IShiftService>().AddExpenseAsync(100, "كهرباء", "admin");
        var supplier = await services.GetRequiredService<ISupplierService>().SaveSupplierAsync(new Supplier { SupplierName = "مورد" });
        var inventory = services.GetRequiredService<IInventoryService>();
        // Two screens at 150 make 300 owed, less the 100 paid, leaving the 200 checked as
        // SupplierPayables.
        var part = await inventory.SaveItemAsync(new InventoryItem { ItemName = "شاشة", Quantity = 2, MinQuantity = 0, PurchasePrice = 150, SupplierId = supplier.Id }, "admin", paidToSupplier: 100);
        // Wasting one screen at a purchase price of 150 is a loss of 150.
        await inventory.TransferToWasteAsync(part.Id, 1, "كسر", "admin");
        await CommissionAsync(services, tech.Id, TechnicianTransactionType.Commission, 80, DateTime.Now, order.Id);
        await CommissionAsync(services, tech.Id, TechnicianTransactionType.Allowance, 20, DateTime.Now);

        var report = await services.GetRequiredService<IReportService>().GetFinancialReportAsync(DateTime.Today, DateTime.Today);

        // Revenue 950 = 750 + 200. Cogs 200 is order one's shop cost, not its 300 parts cost.
        // Expenses 250 match the 100 expense plus the 150 waste. Commissions 100 = 80 commission +
        // 20 allowance. NetProfit 400 = 950 − 200 − 250 − 100.
        Assert.Equal((2, 950m, 200m, 250m, 100m, 400m, 200m),
            (report.DeliveredCount, report.Revenue, report.Cogs, report.Expenses, report.Commissions, report.NetProfit, report.SupplierPayables));
        // The card payment is counted under NetworkReceived; cash is kept separate.
        Assert.Equal((750m, 200m), (report.CashReceived, report.NetworkReceived));
        // A one-day range gives a single trend point, carrying the same revenue and net profit as
        // the report.
        Assert.Equal((950m, 400m), (Assert.Single(report.Trend).Revenue, report.Trend[0].NetProfit));
        // The invoice cost of 200 is the shop cost, giving a profit of 750 − 200 = 550.
        Assert.Equal([(order.Id, 750m, 200m, 550m)], report.Invoices.Where(i => i.Id == order.Id).Select(i => (i.Id, i.Total, i.Cost, i.Profit)));
    }

    [Fact]
    public async Task The_report_refuses_an_end_before_its_start_and_goes_monthly_past_62_days()
    {
        await using var services = await TestHost.OpenShopAsync();
        var reports = services.GetRequiredService<IReportService>();
        // An end date one day before the start is refused.
        await Assert.ThrowsAsync<BusinessRuleException>(() => reports.GetFinancialReportAsync(DateTime.Today, DateTime.Today.AddDays(-1)));

        // January 1 to 31 spans 31 days, within 62, so the trend has one point per day.
        var daily = await reports.GetFinancialReportAsync(new DateTime(2025, 1, 1), new DateTime(2025, 1, 31));
        // January 15 to March 31 spans 76 days, past 62, so the trend goes monthly. It is labelled
        // month/year for each of the three months touched, even though January is only partly
        // covered.
        var monthly = await reports.GetFinancialReportAsync(new DateTime(2025, 1, 15), new DateTime(2025, 3, 31));

        Assert.Equal(31, daily.Trend.Count);
        Assert.Equal(["01/2025", "02/2025", "03/2025"], monthly.Trend.Select(p => p.Label));
    }

    [Fact]
    public async Task A_technician_statement_runs_from_the_opening_balance_through_commissions_and_a_payment()
    {
        await using var services = await TestHost.OpenShopAsync();
        var accounts = services.GetRequiredService<ITechnicianAccountService>();
        var tech = await TechnicianAsync(services);
        var order = await DeliveredAsync(services, 600, 0, 0, technicianId: tech.Id);
        // Dated ten days back, before the statement period, so these 100 make up the opening
        // balance.
        await CommissionAsync(services, tech.Id, TechnicianTransactionType.Commission, 100, DateTime.Today.AddDays(-10));
        // Dated a minute ago and linked to the order, so it falls inside the period and ties the
        // order to this technician's device list.
        await CommissionAsync(services, tech.Id, TechnicianTransactionType.Commission, 60, DateTime.Now.AddMinutes(-1), order.Id);

        // A payment of 120.4 is recorded as 120 in the figures checked below.
        await accounts.PayAsync(tech.Id, 120.4m, null, "admin");

        var statement = await accounts.GetStatementAsync(tech.Id, DateTime.Today.AddDays(-1), DateTime.Today);
        // Closing balance 40 = opening 100 + commissions 60 − payments 120.
        Assert.Equal((100m, 60m, 120m, 40m), (statement.OpeningBalance, statement.PeriodCommissions, statement.PeriodPayments, statement.ClosingBalance));
        // Each ledger row's balance is the running balance after that row. The later payment is
        // listed first at 40; the earlier commission follows at 100 + 60 = 160. This shows the
        // newest rows come first.
        Assert.Equal([("تسديد للفني", 120m, 40m), ("استحقاق عمولة", 60m, 160m)],
            statement.Ledger.Select(r => (r.Operation, r.Credit + r.Debit, r.Balance)));
        // The order's 600 labor is shown as the device's labor revenue beside the 60 commission
        // linked to it.
        Assert.Equal((order.Id, 600m, 60m), (Assert.Single(statement.Devices).DeviceId, statement.Devices[0].LaborRevenue, statement.Devices[0].Commission));
        // The technicians list shows the same balance of 40 as the statement's closing figure.
        Assert.Equal(40, (await accounts.GetTechniciansAsync()).Single(t => t.Id == tech.Id).Balance);
    }

    [Fact]
    public async Task A_technician_payment_needs_a_positive_amount_an_existing_technician_and_the_financials_permission()
    {
        await using var services = await TestHost.OpenShopAsync();
        var accounts = services.GetRequiredService<ITechnicianAccountService>();
        var tech = await TechnicianAsync(services);

        // A payment of zero is refused.
        await Assert.ThrowsAsync<BusinessRuleException>(() => accounts.PayAsync(tech.Id, 0, null, "admin"));
        // An Id 100 past the only technician created here is refused as an unknown technician.
        await Assert.ThrowsAsync<BusinessRuleException>(() => accounts.PayAsync(tech.Id + 100, 10, null, "admin"));
        // The statement refuses an end date before its start, as the financial report does.
        await Assert.ThrowsAsync<BusinessRuleException>(() => accounts.GetStatementAsync(tech.Id, DateTime.Today, DateTime.Today.AddDays(-1)));
        // Once the technician himself is signed in, paying is refused; his account was created
        // without the financials permission.
        services.GetRequiredService<IUserSession>().SignIn(tech);
        await Assert.ThrowsAsync<BusinessRuleException>(() => accounts.PayAsync(tech.Id, 10, null, "tech"));
    }
}
