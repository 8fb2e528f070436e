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
        intake.OnNavigatedTo(new DeviceOrder { Id = 1, CustomerName = "أحمد", CustomerPhone = "07701234567", DeviceName = "iPhone 13" });
        await intake.LoadCommand.ExecuteAsync(null);
        Assert.True(intake.IsWarrantyClaim);

        intake.ClearCommand.Execute(null);

        Assert.False(intake.IsWarrantyClaim);
    }
}
