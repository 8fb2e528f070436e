/*
 * Tests the stock side of the shop through its services: customers, inventory items, device
 * models, purchasing and suppliers. Inventory changes are followed into the stock movements, waste
 * records, supplier balance and statement, and the financial report's low-stock list. DraftedAsync
 * waits for the stock monitor's low-stock event, which is how a test learns that an item was
 * drafted into a purchase order. Purchase drafts are then edited and received, and the results are
 * checked in stock and in the supplier ledger.
 */
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;
using Microsoft.Extensions.DependencyInjection;

namespace Dralarix.Tests.Services;

/// <summary>Customers, inventory, device models, purchasing and suppliers through their services.</summary>
public class StockTests
{
    /// <summary>
    /// Builds an unsaved item whose code equals its name, so two items with the same name clash on
    /// code. The selling price is twice the cost. An Id of 0 means a new item; a real Id turns the
    /// save into an edit.
    /// </summary>
    private static InventoryItem Part(string name, int quantity, int min, decimal cost, int? supplierId = null,
        DevicePlatform platform = DevicePlatform.All, int id = 0)
        => new() { Id = id, ItemName = name, ItemCode = name, Quantity = quantity, MinQuantity = min, PurchasePrice = cost,
                   SellingPrice = cost * 2, SupplierId = supplierId, Platform = platform };

    /// <summary>
    /// Each call saves a new supplier with the same padded name. The last test calls it twice, so a
    /// repeated supplier name is accepted, and the statement shows the name trimmed.
    /// </summary>
    private static Task<Supplier> SupplierAsync(IServiceProvider services)
        => services.GetRequiredService<ISupplierService>().SaveSupplierAsync(new Supplier { SupplierName = " مورد الشاشات ", Phone = "0770" });

    /// <summary>
    /// Runs a stock change and waits for the stock monitor, which InventoryService asks for a check
    /// after each change, to draft the item and report it.
    /// </summary>
    private static async Task<LowStockAlert> DraftedAsync(IServiceProvider services, Func<Task> change, string itemName)
    {
        // Completed with the first alert naming the item; TrySetResult ignores any later alerts
        // for it.
        var drafted = new TaskCompletionSource<LowStockAlert>();
        EventHandler<IReadOnlyList<LowStockAlert>> seen = (_, alerts) =>
        {
            if (alerts.FirstOrDefault(a => a.ItemName == itemName) is { } alert) drafted.TrySetResult(alert);
        };
        var monitor = services.GetRequiredService<IStockMonitor>();
        // The handler is attached before the change runs, so an alert raised during the change is
        // not missed.
        monitor.LowStockDetected += seen;
        await change();
        // If no alert arrives within 30 seconds, WaitAsync throws a TimeoutException and the test
        // fails. The handler is removed in every case so it does not outlive this call.
        try { return await drafted.Task.WaitAsync(TimeSpan.FromSeconds(30)); }
        finally { monitor.LowStockDetected -= seen; }
    }

    /// <summary>
    /// Reads the stored balance through a fresh unit of work, so it sees whatever the services
    /// committed.
    /// </summary>
    private static async Task<decimal> BalanceAsync(IServiceProvider services, int supplierId)
    {
        await using var uow = services.UnitOfWork();
        return (await uow.Suppliers.GetByIdAsync(supplierId))!.CurrentBalance;
    }

    [Fact]
    public async Task Customers_are_found_by_phone_with_their_order_count_and_listed_newest_first()
    {
        await using var services = await TestHost.OpenShopAsync();
        await using (var uow = services.UnitOfWork())
        {
            var ahmad = new Customer { Name = "أحمد", Phone = "07701234567" };
            await uow.Customers.AddAsync(ahmad);
            await uow.Customers.AddAsync(new Customer { Name = "علي", Phone = "07809876543" });
            // The order is linked to the first customer only, which gives that customer an order
            // count of 1.
            await uow.Devices.AddAsync(new DeviceOrder { DeviceName = "iPhone 13", Customer = ahmad });
            await uow.CommitAsync();
        }
        var customers = services.GetRequiredService<ICustomerService>();

        // Spaces and a dash in the search number still find "07701234567", so only the digits are
        // compared.
        var found = await customers.FindByPhoneAsync("0770 123-4567");

        Assert.Equal(("أحمد", 1), (found!.Customer.Name, found.OrdersCount));
        // A number with no match gives null, and so does one with no digits at all.
        Assert.Null(await customers.FindByPhoneAsync("07700000000"));
        Assert.Null(await customers.FindByPhoneAsync("---"));
        // Asking for one recent customer gives the one added second, so the list runs newest
        // first.
        Assert.Equal(["علي"], (await customers.GetRecentAsync(1)).Select(c => c.Name));
    }

    [Fact]
    public async Task Inventory_items_are_added_with_a_supplier_payment_edited_wasted_deleted_and_listed_when_low()
    {
        await using var services = await TestHost.OpenShopAsync();
        var inventory = services.GetRequiredService<IInventoryService>();
        var supplier = await SupplierAsync(services);

        // Five screens at 2000 make 10000 owed, less 4000 paid, which leaves the supplier balance
        // at 6000.
        var screen = await inventory.SaveItemAsync(Part("شاشة", 5, 2, 2000, supplier.Id), "admin", paidToSupplier: 4000);
        // Saving the same Id with quantity 4 records a stock adjustment of −1.
        await inventory.SaveItemAsync(Part("شاشة", 4, 2, 2000, supplier.Id, id: screen.Id), "admin");
        // Wasting 2 leaves 2 in stock, equal to the minimum, and that is enough to raise a
        // low-stock alert. The padded reason is stored trimmed.
        var alert = await DraftedAsync(services, () => inventory.TransferToWasteAsync(screen.Id, 2, " كسر ", "admin"), "شاشة");
        var cover = await inventory.SaveItemAsync(Part("غطاء", 1, 0, 500), "admin");
        await inventory.DeleteItemAsync(cover.Id);

        // The edit and the waste leave the supplier balance at 6000; only the opening payment
        // changed it.
        Assert.Equal(6000, await BalanceAsync(services, supplier.Id));
        await using (var uow = services.UnitOfWork())
        {
            var movements = await uow.StockMovements.FindAsync(m => m.ItemId == screen.Id);
            // Movements in Id order: the opening balance of 5, the adjustment of −1, then the
            // waste stored as a positive 2.
            Assert.Equal([(MovementType.OpeningBalance, 5), (MovementType.StockAdjustment, -1), (MovementType.Waste, 2)],
                movements.OrderBy(m => m.Id).Select(m => (m.MovementType, m.Quantity)));
            var waste = Assert.Single(await uow.WasteRecords.GetAllAsync());
            // The loss is 2 wasted × 2000 purchase price = 4000.
            Assert.Equal((4000m, "كسر"), (waste.TotalLoss, waste.Reason));
            Assert.Null(await uow.Inventory.GetByIdAsync(cover.Id));
        }
        var report = await services.GetRequiredService<IReportService>().GetFinancialReportAsync(DateTime.Today, DateTime.Today);
        // Only the screen is listed as low; the cover was deleted.
        Assert.Equal(("شاشة", 2), (Assert.Single(report.LowStock).ItemName, report.LowStock[0].Quantity));
        // The alert carries the quantity and minimum from after the waste, 2 and 2.
        Assert.Equal((2, 2), (alert.Quantity, alert.MinQuantity));
    }

    [Fact]
    public async Task Inventory_refuses_a_taken_code_an_overpayment_waste_beyond_stock_and_deleting_an_item_with_history()
    {
        await using var services = await TestHost.OpenShopAsync();
        var inventory = services.GetRequiredService<IInventoryService>();
        var supplier = await SupplierAsync(services);
        // Three screens at 1000 with nothing paid make the supplier balance 3000.
        var screen = await inventory.SaveItemAsync(Part("شاشة", 3, 1, 1000, supplier.Id), "admin", paidToSupplier: 0);

        // The item code equals the name, so a second screen clashes on code and is refused.
        await Assert.ThrowsAsync<BusinessRuleException>(() => inventory.SaveItemAsync(Part("شاشة", 1, 1, 1000), "admin"));
        // Two batteries cost 2000 in all, so paying 2001 is more than the items' value and is
        // refused.
        await Assert.ThrowsAsync<BusinessRuleException>(() => inventory.SaveItemAsync(Part("بطارية", 2, 1, 1000, supplier.Id), "admin", paidToSupplier: 2001));
        // Wasting 4 out of 3 in stock is refused; wasting 1 with an empty reason is accepted.
        await Assert.ThrowsAsync<BusinessRuleException>(() => inventory.TransferToWasteAsync(screen.Id, 4, "", "admin"));
        await inventory.TransferToWasteAsync(screen.Id, 1, "", "admin");
        // Once the screen has a waste record, deleting it is refused. The cover in the previous
        // test, changed by nothing after its creation, could be deleted.
        await Assert.ThrowsAsync<BusinessRuleException>(() => inventory.DeleteItemAsync(screen.Id));
        // The refused battery and the waste left the supplier balance at 3000.
        Assert.Equal(3000, await BalanceAsync(services, supplier.Id));
    }

    [Fact]
    public async Task Device_models_are_added_listed_linked_to_items_and_deleted_with_their_links()
    {
        await using var services = await TestHost.OpenShopAsync();
        var models = services.GetRequiredService<IDeviceModelService>();
        // The name is stored trimmed, with the inner run of spaces collapsed to one: "Galaxy Z9".
        var model = await models.AddAsync(DevicePlatform.Android, "  Galaxy   Z9 ");
        var item = await services.GetRequiredService<IInventoryService>()
            .SaveItemAsync(Part("شاشة", 1, 0, 1000, platform: DevicePlatform.Android), "admin", [model.Id]);

        Assert.Contains(await models.GetAllAsync(), m => m.Id == model.Id && m.ModelName == "Galaxy Z9");
        // Compatibility maps each item Id to the Ids of the models linked to it.
        Assert.Equal([model.Id], (await models.GetCompatibilityAsync())[item.Id]);

        await models.DeleteAsync(model.Id);

        Assert.DoesNotContain(await models.GetAllAsync(), m => m.Id == model.Id);
        // Deleting the model removes its links too, and an item left with none has no entry at
        // all.
        Assert.False((await models.GetCompatibilityAsync()).ContainsKey(item.Id));
    }

    [Fact]
    public async Task Device_models_refuse_a_repeated_name_no_platform_a_part_of_another_platform_and_deleting_without_inventory_rights()
    {
        await using var services = await TestHost.OpenShopAsync();
        var models = services.GetRequiredService<IDeviceModelService>();
        var model = await models.AddAsync(DevicePlatform.iOS, "iPhone 99");

        // Case and extra spaces are ignored when names are compared, so this repeats "iPhone 99"
        // and is refused.
        await Assert.ThrowsAsync<BusinessRuleException>(() => models.AddAsync(DevicePlatform.iOS, " IPHONE  99"));
        // A model must name a single platform, so All is refused.
        await Assert.ThrowsAsync<BusinessRuleException>(() => models.AddAsync(DevicePlatform.All, "Pixel 99"));
        // An Android part cannot be linked to an iOS model.
        await Assert.ThrowsAsync<BusinessRuleException>(() => services.GetRequiredService<IInventoryService>()
            .SaveItemAsync(Part("شاشة", 1, 0, 1000, platform: DevicePlatform.Android), "admin", [model.Id]));
        // A clerk who may add orders can still add a model but cannot delete one.
        services.GetRequiredService<IUserSession>().SignIn(new AppUser { UserName = "clerk", CanAddOrder = true });
        await models.AddAsync(DevicePlatform.Android, "Pixel 99");
        await Assert.ThrowsAsync<BusinessRuleException>(() => models.DeleteAsync(model.Id));
    }

    [Fact]
    public async Task Low_stock_is_drafted_per_supplier_edited_and_received_into_stock_and_the_supplier_ledger()
    {
        await using var services = await TestHost.OpenShopAsync();
        var inventory = services.GetRequiredService<IInventoryService>();
        var purchasing = services.GetRequiredService<IPurchasingService>();
        var supplier = await SupplierAsync(services);
        InventoryItem screen = null!;
        // One screen against a minimum of 2 drafts the screen. The battery, at zero against a
        // minimum of 1, goes on the same supplier's draft.
        var screenAlert = await DraftedAsync(services, async () => screen = await inventory.SaveItemAsync(Part("شاشة", 1, 2, 1000, supplier.Id), "admin"), "شاشة");
        var batteryAlert = await DraftedAsync(services, () => inventory.SaveItemAsync(Part("بطارية", 0, 1, 500, supplier.Id), "admin"), "بطارية");

        var draft = Assert.Single(await purchasing.GetOrdersAsync());
        Assert.Equal([draft.Id, draft.Id], new[] { screenAlert.PurchaseOrderId, batteryAlert.PurchaseOrderId });
        // Ordered by item Id, screen first: the expected 3 and 2 match twice the minimum less the
        // quantity held (4 − 1 and 2 − 0).
        Assert.Equal([3, 2], draft.Lines.OrderBy(l => l.ItemId).Select(l => l.Quantity));
        var line = draft.Lines.Single(l => l.ItemId == screen.Id);
        await purchasing.UpdateLineQuantityAsync(line.Id, 5);

        // Only the screen line is received: 5 at 1100 = 5500 invoiced, 2000 paid, under the padded
        // reference " F-1 ".
        await purchasing.ReceiveOrderAsync(new ReceiveOrderRequest(draft.Id, [new ReceiveLine(line.Id, screen.Id, 5, 1100)], 5500, 2000, " F-1 ", null), "admin");

        var received = Assert.Single(await purchasing.GetOrdersAsync());
        // The order closes keeping only the received line; the battery line is dropped.
        Assert.Equal((PurchaseOrderStatus.Closed, 5), (received.Status, Assert.Single(received.Lines).Quantity));
        await using (var uow = services.UnitOfWork())
        {
            var stocked = await uow.Inventory.GetByIdAsync(screen.Id);
            // Stock becomes 1 + 5 = 6, and the purchase price takes the received unit price of
            // 1100.
            Assert.Equal((6, 1100m), (stocked!.Quantity, stocked.PurchasePrice));
        }
        var statement = await services.GetRequiredService<ISupplierService>().GetStatementAsync(supplier.Id);
        // The receipt posts a 5500 debit and a 2000 credit, both under the trimmed reference. That
        // leaves a closing balance of 3500.
        Assert.Equal([("F-1", 5500m, 0m), ("F-1", 0m, 2000m)], statement.Rows.Select(r => (r.Reference, r.Debit, r.Credit)));
        Assert.Equal(3500, statement.ClosingBalance);
        // The battery is still at zero and no longer on any order, so a new draft run picks it up
        // again.
        Assert.Equal(["بطارية"], (await purchasing.DraftForLowStockAsync("admin")).Select(a => a.ItemName));
    }

    [Fact]
    public async Task Purchasing_drafts_an_item_once_and_refuses_a_second_receipt_an_overpayment_deleting_a_sent_order_and_closing_or_reopening_without_a_receipt()
    {
        await using var services = await TestHost.OpenShopAsync();
        var purchasing = services.GetRequiredService<IPurchasingService>();
        InventoryItem screen = null!;
        // This item has no supplier and is still drafted.
        await DraftedAsync(services, async () => screen = await services.GetRequiredService<IInventoryService>().SaveItemAsync(Part("شاشة", 0, 1, 1000), "admin"), "شاشة");
        // A second draft run adds nothing, because the item is already on an open draft.
        Assert.Empty(await purchasing.DraftForLowStockAsync("admin"));
        var order = Assert.Single(await purchasing.GetOrdersAsync());
        var lines = new[] { new ReceiveLine(order.Lines.Single().Id, screen.Id, 2, 1000) };

        // 2 × 1000 = 2000 received, so paying 2001 is refused.
        await Assert.ThrowsAsync<BusinessRuleException>(() => purchasing.ReceiveOrderAsync(new(order.Id, lines, 2000, 2001, null, null), "admin"));
        // A receipt line with quantity zero is refused.
        await Assert.ThrowsAsync<BusinessRuleException>(() => purchasing.ReceiveOrderAsync(new(order.Id, [lines[0] with { Quantity = 0 }], 0, 0, null, null), "admin"));
        await purchasing.SetStatusAsync(order.Id, PurchaseOrderStatus.Ordered);
        // Once the order is marked Ordered it is no longer a draft, so it cannot be deleted.
        await Assert.ThrowsAsync<BusinessRuleException>(() => purchasing.DeleteDraftAsync(order.Id));
        // Closing by status is refused before any receipt.
        await Assert.ThrowsAsync<BusinessRuleException>(() => purchasing.SetStatusAsync(order.Id, PurchaseOrderStatus.Closed));
        // A receipt is accepted while the order is in the Ordered status.
        await purchasing.ReceiveOrderAsync(new(order.Id, lines, 0, 0, null, null), "admin");
        // After the receipt the order cannot go back to Ordered, and a second receipt of the same
        // order is refused.
        await Assert.ThrowsAsync<BusinessRuleException>(() => purchasing.SetStatusAsync(order.Id, PurchaseOrderStatus.Ordered));
        await Assert.ThrowsAsync<BusinessRuleException>(() => purchasing.ReceiveOrderAsync(new(order.Id, lines, 0, 0, null, null), "admin"));
    }

    [Fact]
    public async Task Suppliers_are_added_and_paid_and_their_statement_runs_from_the_opening_to_the_closing_balance()
    {
        await using var services = await TestHost.OpenShopAsync();
        var suppliers = services.GetRequiredService<ISupplierService>();
        var supplier = await SupplierAsync(services);
        await services.GetRequiredService<IInventoryService>().SaveItemAsync(Part("شاشة", 5, 1, 2000, supplier.Id), "admin", paidToSupplier: 4000);

        await suppliers.AddTransactionAsync(supplier.Id, SupplierTransactionType.CashPayment, 2500, null, " دفعة ");

        var statement = await suppliers.GetStatementAsync(supplier.Id);
        Assert.Equal(("مورد الشاشات", 0m, 3500m), (statement.SupplierName, statement.OpeningBalance, statement.ClosingBalance));
        // Rows run 10000 owed for five screens, then 4000 paid on the item, then the 2500 payment.
        // Each balance is the one before plus debit minus credit.
        Assert.Equal([(10000m, 0m, 10000m), (0m, 4000m, 6000m), (0m, 2500m, 3500m)],
            statement.Rows.Select(r => (r.Debit, r.Credit, r.Balance)));
        // The stored balance agrees with the statement's closing balance.
        Assert.Equal(3500, await BalanceAsync(services, supplier.Id));
    }

    [Fact]
    public async Task A_balance_older_than_the_ledger_opens_the_statement_and_a_supplier_with_movements_is_kept()
    {
        await using var services = await TestHost.OpenShopAsync();
        var suppliers = services.GetRequiredService<ISupplierService>();
        var supplier = await SupplierAsync(services);
        var empty = await SupplierAsync(services);
        await using (var uow = services.UnitOfWork())
        {
            (await uow.Suppliers.GetByIdAsync(supplier.Id))!.CurrentBalance = 1000;
            await uow.CommitAsync();
        }

        await suppliers.AddTransactionAsync(supplier.Id, SupplierTransactionType.PurchaseInvoice, 500, "F-2", null);
        // A payment of zero is refused.
        await Assert.ThrowsAsync<BusinessRuleException>(() => suppliers.AddTransactionAsync(supplier.Id, SupplierTransactionType.CashPayment, 0, null, null));

        var statement = await suppliers.GetStatementAsync(supplier.Id);
        // The unexplained 1000 becomes the opening balance; the 500 invoice brings the closing
        // balance to 1500.
        Assert.Equal((1000m, 1500m), (statement.OpeningBalance, statement.ClosingBalance));
        // A supplier with ledger movements cannot be deleted; one without any can.
        await Assert.ThrowsAsync<BusinessRuleException>(() => suppliers.DeleteSupplierAsync(supplier.Id));
        await suppliers.DeleteSupplierAsync(empty.Id);
        // After deletion, asking for that supplier's statement is refused.
        await Assert.ThrowsAsync<BusinessRuleException>(() => suppliers.GetStatementAsync(empty.Id));
    }
}
