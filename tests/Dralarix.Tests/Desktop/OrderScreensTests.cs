/*
 * Tests for three desktop screens driven over real services after TestHost.OpenShopAsync:
 * new-order intake, purchase orders and suppliers. Each screen gets null! for services its tested
 * path does not use and a real SnackbarService. The test then drives it through its commands and
 * checks the view model or the database afterwards.
 */
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Interfaces;
using Dralarix.WPF.Infrastructure;
using Dralarix.WPF.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace Dralarix.Tests.Desktop;

/// <summary>The intake, purchase-order and supplier screens, over the real services (no WPF type on these paths).</summary>
public class OrderScreensTests
{
    [Fact]
    public async Task Clearing_the_intake_for_a_new_customer_drops_the_warranty_claim()
    {
        await using var services = await TestHost.OpenShopAsync();
        var intake = new NewOrderViewModel(services.GetRequiredService<Func<IUnitOfWork>>(), null!,
            services.GetRequiredService<IUserSession>(), null!, null!, null!, null!, new SnackbarService(), null!, null!, null!,
            services.GetRequiredService<ICustomerService>(), services.GetRequiredService<IDeviceModelService>(), null!);
        // Navigating with an existing order id and that customer's details makes the loaded intake
        // a warranty claim.
        intake.OnNavigatedTo(new DeviceOrder { Id = 1, CustomerName = "أحمد", CustomerPhone = "07701234567", DeviceName = "iPhone 13" });
        await intake.LoadCommand.ExecuteAsync(null);
        Assert.True(intake.IsWarrantyClaim);

        // Clear starts a new customer and must reset the claim flag.
        intake.ClearCommand.Execute(null);

        Assert.False(intake.IsWarrantyClaim);
    }

    [Fact]
    public async Task Sending_a_purchase_order_right_after_editing_a_quantity_keeps_the_new_quantity()
    {
        await using var services = await TestHost.OpenShopAsync();
        await using (var uow = services.UnitOfWork())
        {
            // Quantity 0 under a minimum of 1 puts the item below its minimum, so the draft
            // created below holds one line.
            await uow.Inventory.AddAsync(new InventoryItem { ItemCode = "شاشة", ItemName = "شاشة", Quantity = 0, MinQuantity = 1 });
            await uow.CommitAsync();
        }
        var purchasing = services.GetRequiredService<IPurchasingService>();
        await purchasing.DraftForLowStockAsync("admin");
        var screen = new PurchaseOrdersViewModel(purchasing, null!, new SnackbarService(),
            services.GetRequiredService<IUserSession>(), null!, services.GetRequiredService<ISettingsService>());
        await screen.LoadCommand.ExecuteAsync(null);

        // The quantity is changed and the order sent with no save in between, so sending must use
        // the edited 7.
        screen.Lines.Single().Quantity = 7;
        await screen.SendToSupplierCommand.ExecuteAsync(null);

        Assert.Equal((PurchaseOrderStatus.Ordered, 7), (screen.SelectedOrder!.Status, screen.Lines.Single().Quantity));
    }

    [Fact]
    public async Task A_new_supplier_hidden_by_the_search_is_updated_by_the_next_save()
    {
        await using var services = await TestHost.OpenShopAsync();
        var screen = new SuppliersViewModel(services.GetRequiredService<Func<IUnitOfWork>>(),
            services.GetRequiredService<ISupplierService>(), null!, new SnackbarService());
        await screen.LoadCommand.ExecuteAsync(null);
        // The search text does not match the new supplier's name, so that supplier is filtered out
        // of the list after the first save.
        screen.SearchText = "قطع";

        screen.SupplierName = "مورد الشاشات";
        await screen.SaveCommand.ExecuteAsync(null);
        screen.Phone = "07701234567";
        // The second save must update the record the first save created rather than add another,
        // as the single-supplier assert checks.
        await screen.SaveCommand.ExecuteAsync(null);

        await using var uow = services.UnitOfWork();
        Assert.Equal("07701234567", Assert.Single(await uow.Suppliers.GetAllAsync()).Phone);
    }
}
