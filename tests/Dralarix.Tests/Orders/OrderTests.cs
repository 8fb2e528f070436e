/*
 * Integration tests for the order service and the stock monitor, each on fresh services from
 * TestHost.StartAsync. Helpers add a stock part (code P1, cost 10000, price 15000), a technician
 * on 10 percent commission, and single-device invoices for a fixed customer and phone. The tests
 * call CreateInvoiceAsync, UpdateStatusAsync and DeleteAsync, then read stock, payments, movements
 * and technician balances back through a fresh unit of work. The cloud-tracking test stands up a
 * loopback TCP listener that answers one HTTP request, so the outbound call made on delete can be
 * inspected.
 */
using System.Net;
using System.Net.Sockets;
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;
using Dralarix.Services.Background;
using Microsoft.Extensions.DependencyInjection;

namespace Dralarix.Tests.Orders;

/// <summary>The order service and the stock monitor through AddDralarixData + AddDralarixServices.</summary>
public class OrderTests
{
    /// <summary>
    /// Acting user name passed to every service call.
    /// </summary>
    private const string User = "admin";

    // ── the issue's jobs ──

    [Fact]
    public async Task Intake_saves_one_invoice_with_its_devices_stock_deposit_and_customer()
    {
        await using var services = await TestHost.StartAsync();
        var part = await AddPartAsync(services, quantity: 5);

        // The customer name is padded and the phone dashed, and the asserts expect them stored as
        // a trimmed name and digits only.
        var invoice = await services.GetRequiredService<IOrderService>().CreateInvoiceAsync(" سعد ", "0770-123-4567",
            [Device("iPhone 13", 20000, Part(part, 2)), Device("Galaxy S21", 10000, new OrderLineInput(null, "تنظيف", true, 1, 5000, 1000))],
            60000, User, PaymentMethod.Card);

        Assert.Equal(new[] { "iPhone 13", "Galaxy S21" }, invoice.Devices.Select(d => d.DeviceName));
        await using var uow = services.UnitOfWork();
        var orders = (await uow.Devices.FindAsync(d => d.InvoiceId == invoice.Id)).OrderBy(d => d.Id).ToList();
        // Totals are 20000 labour plus 2 x 15000 = 50000, and 10000 plus 5000 = 15000. The 60000
        // deposit fills the first order to 50000 and puts the remaining 10000 on the second, which
        // leaves 5000 owed.
        Assert.Equal(new[] { (50000m, 50000m, 0m), (15000m, 10000m, 5000m) }, orders.Select(d => (d.Total, d.Paid, d.Remaining)));
        Assert.All(orders, d => Assert.NotNull(d.ReceivedAt));
        // Only the stock part leaves inventory (5 - 2 = 3), with one IssuedToOrder movement tied
        // to the first order.
        Assert.Equal(3, (await uow.Inventory.GetByIdAsync(part))!.Quantity);
        var movement = Assert.Single(await uow.StockMovements.FindAsync(m => m.MovementType == MovementType.IssuedToOrder));
        Assert.Equal((part, 2, orders[0].Id), (movement.ItemId, movement.Quantity, movement.DeviceId));
        // Every deposit payment keeps the card method passed to CreateInvoiceAsync.
        Assert.All(await uow.Payments.GetAllAsync(), p => Assert.Equal((PaymentType.Deposit, PaymentMethod.Card), (p.PaymentType, p.PaymentMethod)));
        var customer = Assert.Single(await uow.Customers.GetAllAsync());
        Assert.Equal(("سعد", "07701234567"), (customer.Name, customer.Phone));
        // Both orders link to the single customer record created from the invoice.
        Assert.All(orders, d => Assert.Equal(customer.Id, d.CustomerId));
    }

    [Fact]
    public async Task Delivery_with_the_remaining_payment_accrues_commission_and_a_cancel_restocks_refunds_and_reverses_it()
    {
        await using var services = await TestHost.StartAsync();
        var part = await AddPartAsync(services, quantity: 5);
        var technician = await AddTechnicianAsync(services);
        var orders = services.GetRequiredService<IOrderService>();
        // A 5000 deposit against a 35000 total leaves 30000 owed, which the two payment parts
        // below settle.
        var order = await ReceiveAsync(services, Device("iPhone 13", 20000, Part(part, 1)), 5000, technician);

        // Total 35,000 less parts cost 10,000 leaves 25,000 net profit; 10 % of it is 2,500.
        var delivered = await orders.UpdateStatusAsync(new StatusUpdateRequest
        {
            DeviceId = order.Id, NewStatus = DeviceStatus.Delivered, FinalTotal = 35000, TechnicianId = technician,
            Payments = [new PaymentPart(20000, PaymentMethod.Cash), new PaymentPart(10000, PaymentMethod.Wallet)]
        }, User);
        // Paid sums the deposit and both parts: 5000 + 20000 + 10000 = 35000.
        Assert.Equal((35000m, 0m), (delivered.Paid, delivered.Remaining));
        Assert.NotNull(delivered.DeliveredAt);
        Assert.Equal(2500m, await BalanceAsync(services, technician));
        // Marking the order synced lets the cancel show that it clears the flag.
        await EditAsync(services, order.Id, d => d.IsCloudSynced = true);

        // Cancelling with restock and refund zeroes the total and the paid amount and reverses the
        // 2500 commission. It also returns the part to stock and books one refund of -35000.
        var cancelled = await orders.UpdateStatusAsync(new StatusUpdateRequest
        {
            DeviceId = order.Id, NewStatus = DeviceStatus.Cancelled, TechnicianId = technician, RestockParts = true, RefundCustomer = true
        }, User);
        Assert.Equal((0m, 0m, false), (cancelled.Total, cancelled.Paid, cancelled.IsCloudSynced));
        Assert.Equal(0m, await BalanceAsync(services, technician));
        await using var uow = services.UnitOfWork();
        Assert.Equal(5, (await uow.Inventory.GetByIdAsync(part))!.Quantity);
        var refund = Assert.Single(await uow.Payments.FindAsync(p => p.PaymentType == PaymentType.Refund));
        Assert.Equal(-35000m, refund.Amount);
    }

    [Fact]
    public async Task Delete_restocks_hides_the_payments_reverses_the_commission_and_adds_external_parts_to_stock()
    {
        await using var services = await TestHost.StartAsync();
        var part = await AddPartAsync(services, quantity: 5);
        var technician = await AddTechnicianAsync(services);
        var orders = services.GetRequiredService<IOrderService>();
        // The total is 20000 labour, 2 x 15000 for the stock part and 2 x 12000 for the outside
        // screen, 74000 in all. 60000 is paid as deposit and 14000 on delivery, so nothing
        // remains.
        var order = await ReceiveAsync(services,
            Device("iPhone 13", 20000, Part(part, 2), new OrderLineInput(null, "شاشة أصلية", false, 2, 12000, 8000)), 60000, technician);
        await orders.UpdateStatusAsync(new StatusUpdateRequest
        {
            DeviceId = order.Id, NewStatus = DeviceStatus.Delivered, FinalTotal = 74000, TechnicianId = technician,
            Payments = [new PaymentPart(14000, PaymentMethod.Cash)]
        }, User);
        // Delivery accrued a commission, so the delete has something to reverse.
        Assert.NotEqual(0m, await BalanceAsync(services, technician));

        // AddedToStock has the delete turn the outside part into a new inventory item.
        await orders.DeleteAsync(order.Id, User, ExternalPartsDisposition.AddedToStock);

        Assert.Equal(0m, await BalanceAsync(services, technician));
        // The order's payments no longer count toward the open shift's receipts or today's
        // dashboard income.
        Assert.Equal(0m, (await services.GetRequiredService<IShiftService>().GetOpenShiftAsync()).Totals.TotalReceived);
        await using var uow = services.UnitOfWork();
        Assert.Null(await uow.Devices.GetByIdAsync(order.Id));
        Assert.Equal(0m, (await uow.Devices.GetDashboardStatsAsync()).TodayIncome);
        // The stock part's two units come back, bringing the quantity to 5 again.
        Assert.Equal(5, (await uow.Inventory.GetByIdAsync(part))!.Quantity);
        var item = Assert.Single(await uow.Inventory.FindAsync(i => i.ItemName == "شاشة أصلية"));
        // The outside part becomes an item of 2 units, with its 8000 cost as purchase price and
        // 12000 as selling price, and gets one ReturnFromOrder movement.
        Assert.Equal((2, 8000m, 12000m), (item.Quantity, item.PurchasePrice, item.SellingPrice));
        Assert.Single(await uow.StockMovements.FindAsync(m => m.ItemId == item.Id && m.MovementType == MovementType.ReturnFromOrder));
    }

    [Fact]
    public async Task The_monitor_pass_drafts_a_purchase_order_for_a_part_at_its_minimum_and_raises_LowStockDetected()
    {
        await using var services = await TestHost.StartAsync();
        // A quantity equal to the minimum counts as low.
        await AddPartAsync(services, quantity: 2, minQuantity: 2);
        IReadOnlyList<LowStockAlert>? raised = null;
        services.GetRequiredService<IStockMonitor>().LowStockDetected += (_, alerts) => raised = alerts;

        // RunOnceAsync performs a single monitor pass, so the test needs no background timing.
        await services.GetRequiredService<StockMonitorWorker>().RunOnceAsync();

        var alert = Assert.Single(raised!);
        await using var uow = services.UnitOfWork();
        var draft = Assert.Single(await uow.PurchaseOrders.GetAllAsync());
        // The alert must carry the id of the draft purchase order the pass created.
        Assert.Equal((PurchaseOrderStatus.Draft, draft.Id, "شاحن"), (draft.Status, alert.PurchaseOrderId, alert.ItemName));
    }

    // ── the rules they rest on ──

    [Fact]
    public async Task Intake_refuses_more_of_a_part_than_stock_holds_or_a_deposit_above_the_total_and_saves_nothing()
    {
        await using var services = await TestHost.StartAsync();
        var part = await AddPartAsync(services, quantity: 1);
        var orders = services.GetRequiredService<IOrderService>();

        // Asking for two units of a part with 1 in stock is refused.
        await Assert.ThrowsAsync<BusinessRuleException>(() =>
            orders.CreateInvoiceAsync("سعد", "07701234567", [Device("iPhone 13", 0, Part(part, 2))], 0, User));
        // 35001 is one over the 35000 total (20000 labour plus a 15000 part).
        await Assert.ThrowsAsync<BusinessRuleException>(() =>
            orders.CreateInvoiceAsync("سعد", "07701234567", [Device("iPhone 13", 20000, Part(part, 1))], 35001, User));

        await using var uow = services.UnitOfWork();
        // Neither refused invoice took stock or saved an order or a customer.
        Assert.Equal(1, (await uow.Inventory.GetByIdAsync(part))!.Quantity);
        Assert.Empty(await uow.Devices.GetAllAsync());
        Assert.Empty(await uow.Customers.GetAllAsync());
    }

    [Fact]
    public async Task Delivery_with_money_owed_needs_leave_to_deliver_with_a_remainder()
    {
        await using var services = await TestHost.StartAsync();
        var orders = services.GetRequiredService<IOrderService>();
        // The total is 20000 with a 5000 deposit, and the request below pays 10000, leaving 5000
        // owed.
        var order = await ReceiveAsync(services, Device("iPhone 13", 20000), 5000);
        var request = new StatusUpdateRequest
        {
            DeviceId = order.Id, NewStatus = DeviceStatus.Delivered, FinalTotal = 20000, Payments = [new PaymentPart(10000, PaymentMethod.Cash)]
        };

        // Without leave the delivery is refused and the 10000 payment is not recorded, so paid
        // stays at 5000.
        await Assert.ThrowsAsync<BusinessRuleException>(() => orders.UpdateStatusAsync(request, User));
        Assert.Equal(5000m, await PaidAsync(services, order.Id));

        // With leave the same request delivers: paid 15000, remaining 5000.
        request.AllowRemainingOnDelivery = true;
        var delivered = await orders.UpdateStatusAsync(request, User);
        Assert.Equal((15000m, 5000m), (delivered.Paid, delivered.Remaining));
    }

    [Fact]
    public async Task A_status_change_issues_added_parts_books_a_higher_total_as_labour_a_lower_as_discount_and_asks_for_a_stock_check()
    {
        await using var services = await TestHost.StartAsync();
        // Issuing 1 of the 2 units leaves 1, equal to the minimum of 1, which triggers the
        // low-stock alert.
        var part = await AddPartAsync(services, quantity: 2, minQuantity: 1);
        var orders = services.GetRequiredService<IOrderService>();
        var order = await ReceiveAsync(services, Device("iPhone 13", 20000));
        // The test waits on a TaskCompletionSource because the alert arrives through an event, and
        // TrySetResult ignores any later raising.
        var lowStock = new TaskCompletionSource<IReadOnlyList<LowStockAlert>>();
        services.GetRequiredService<IStockMonitor>().LowStockDetected += (_, alerts) => lowStock.TrySetResult(alerts);

        // 20,000 + a part at 15,000 + 5,000 more work.
        var repaired = await orders.UpdateStatusAsync(new StatusUpdateRequest
        {
            DeviceId = order.Id, NewStatus = DeviceStatus.Repaired, FinalTotal = 40000, AddedLines = [Part(part, 1)]
        }, User);
        // The 5000 above the 35000 of labour and parts goes into labour (20000 + 5000 = 25000),
        // with no discount.
        Assert.Equal((25000m, 15000m, 0m, 40000m), (repaired.LaborCost, repaired.PartsCost, repaired.Discount, repaired.Total));
        Assert.NotNull(repaired.RepairedAt);
        Assert.Equal("شاحن", Assert.Single(await lowStock.Task.WaitAsync(TimeSpan.FromSeconds(30))).ItemName);

        // A lower total leaves labour as it was and books the gap as discount: 40000 - 36000 =
        // 4000.
        var discounted = await orders.UpdateStatusAsync(new StatusUpdateRequest
        {
            DeviceId = order.Id, NewStatus = DeviceStatus.Repaired, FinalTotal = 36000
        }, User);
        Assert.Equal((25000m, 4000m, 36000m), (discounted.LaborCost, discounted.Discount, discounted.Total));
    }

    [Fact]
    public async Task Commission_is_accrued_once_for_an_order_delivered_twice_and_never_for_a_warranty_claim()
    {
        await using var services = await TestHost.StartAsync();
        var technician = await AddTechnicianAsync(services);
        var orders = services.GetRequiredService<IOrderService>();
        // The order is paid in full, so each delivery goes through without leave for a remainder.
        var order = await ReceiveAsync(services, Device("iPhone 13", 20000), 20000, technician);

        // Delivered, back to in progress, then delivered again.
        foreach (var status in new[] { DeviceStatus.Delivered, DeviceStatus.InProgress, DeviceStatus.Delivered })
            await orders.UpdateStatusAsync(new StatusUpdateRequest
            {
                DeviceId = order.Id, NewStatus = status, FinalTotal = 20000, TechnicianId = technician
            }, User);

        // 10 percent of 20000 is 2000, accrued once despite the second delivery.
        Assert.Equal(2000m, await BalanceAsync(services, technician));

        var claim = Device("iPhone 13", 20000);
        // A warranty claim delivered by the same technician must add nothing to the balance.
        claim.Order.IsWarrantyClaim = true;
        var claimOrder = await ReceiveAsync(services, claim, 20000, technician);
        await orders.UpdateStatusAsync(new StatusUpdateRequest
        {
            DeviceId = claimOrder.Id, NewStatus = DeviceStatus.Delivered, FinalTotal = 20000, TechnicianId = technician
        }, User);
        Assert.Equal(2000m, await BalanceAsync(services, technician));
    }

    [Fact]
    public async Task Delete_cancels_the_orders_cloud_tracking_record_and_an_unknown_order_is_refused()
    {
        await using var services = await TestHost.StartAsync();
        // Port 0 lets the operating system pick a free loopback port, which the tracking URL then
        // uses.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var settingsService = services.GetRequiredService<ISettingsService>();
        var settings = await settingsService.GetAsync();
        settings.TrackingApiKey = "key";
        settings.TrackingApiUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/api.php";
        await settingsService.SaveAsync(settings);
        var order = await ReceiveAsync(services, Device("iPhone 13", 20000));
        // Only an order with a tracking id has a cloud record to cancel.
        await EditAsync(services, order.Id, d => d.TrackingId = "TRK-1");
        // The read starts before DeleteAsync, so the listener is already accepting when the
        // request is sent.
        var received = ReadOneRequestAsync(listener);

        var orders = services.GetRequiredService<IOrderService>();
        await orders.DeleteAsync(order.Id, User);

        // The request text must name the delete action and the order's tracking id.
        var request = await received.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Contains("action=delete", request);
        Assert.Contains("TRK-1", request);
        // Deleting the same order again is refused as unknown.
        await Assert.ThrowsAsync<BusinessRuleException>(() => orders.DeleteAsync(order.Id, User));
    }

    // ── helpers ──

    private static NewDeviceRequest Device(string name, decimal labor, params OrderLineInput[] lines) =>
        new(new DeviceOrder { DeviceName = name, Problem = "لا يشحن", LaborCost = labor }, lines);

    /// <summary>
    /// A stock line for the given item, with the same name, 15000 price and 10000 cost as the item
    /// from AddPartAsync.
    /// </summary>
    private static OrderLineInput Part(int itemId, int quantity) => new(itemId, "شاحن", false, quantity, 15000, 10000);

    /// <summary>
    /// Sets the technician on the order and receives it alone on an invoice for the fixed customer
    /// with the given deposit. Returns the single saved device.
    /// </summary>
    private static async Task<DeviceOrder> ReceiveAsync(IServiceProvider services, NewDeviceRequest device, decimal deposit = 0, int? technician = null)
    {
        device.Order.TechnicianId = technician;
        var invoice = await services.GetRequiredService<IOrderService>().CreateInvoiceAsync("سعد", "07701234567", [device], deposit, User);
        return invoice.Devices.Single();
    }

    /// <summary>
    /// Adds one priced part with code P1 and returns the id assigned on commit.
    /// </summary>
    private static async Task<int> AddPartAsync(IServiceProvider services, int quantity, int minQuantity = 0)
    {
        await using var uow = services.UnitOfWork();
        var item = new InventoryItem { ItemCode = "P1", ItemName = "شاحن", PurchasePrice = 10000, SellingPrice = 15000, Quantity = quantity, MinQuantity = minQuantity };
        await uow.Inventory.AddAsync(item);
        await uow.CommitAsync();
        return item.Id;
    }

    private static async Task<int> AddTechnicianAsync(IServiceProvider services)
    {
        await using var uow = services.UnitOfWork();
        var user = new AppUser { Name = "سامر", UserName = "samer", CommissionType = CommissionType.Percentage, CommissionValue = 10 };
        await uow.Users.AddAsync(user);
        await uow.CommitAsync();
        return user.Id;
    }

    /// <summary>
    /// Loads the order in its own unit of work, applies the edit and commits. Used to set fields
    /// the tests change outside the order service.
    /// </summary>
    private static async Task EditAsync(IServiceProvider services, int deviceId, Action<DeviceOrder> edit)
    {
        await using var uow = services.UnitOfWork();
        edit((await uow.Devices.GetByIdAsync(deviceId))!);
        await uow.CommitAsync();
    }

    /// <summary>
    /// A technician's balance is the sum of BalanceEffect over all their transactions, so an
    /// accrual and its reversal sum to 0.
    /// </summary>
    private static async Task<decimal> BalanceAsync(IServiceProvider services, int technician)
    {
        await using var uow = services.UnitOfWork();
        return (await uow.Repository<TechnicianTransaction>().FindAsync(t => t.TechnicianId == technician)).Sum(t => t.BalanceEffect);
    }

    private static async Task<decimal> PaidAsync(IServiceProvider services, int deviceId)
    {
        await using var uow = services.UnitOfWork();
        return await uow.Devices.GetPaidAmountAsync(deviceId);
    }

    /// <summary>Answers one HTTP request on the listener with an empty JSON body and returns its text.</summary>
    private static async Task<string> ReadOneRequestAsync(TcpListener listener)
    {
        using var client = await listener.AcceptTcpClientAsync();
        var stream = client.GetStream();
        var buffer = new byte[8192];
        var text = string.Empty;
        // Reads until the text shows the tracking_id field or the client closes the stream. read
        // starts at 1 only so the loop is entered.
        for (int read = 1; read > 0 && !text.Contains("tracking_id");)
            text += System.Text.Encoding.UTF8.GetString(buffer, 0, read = await stream.ReadAsync(buffer));
        // A minimal 200 response with the two-byte JSON body {} and Connection: close.
        await stream.WriteAsync("HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: 2\r\nConnection: close\r\n\r\n{}"u8.ToArray());
        return text;
    }
}
