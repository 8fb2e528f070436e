/*
 * Tests for two desktop view models driven over real services: the technician accounts page and
 * the update-status dialog. Calls proxies stand in for the dialog and snackbar services and record
 * each call. Where a view model loads in the background, the test waits for the result by polling
 * with UntilAsync. AddTechnicianAsync adds users with a commission value of 10 for the accounts
 * page to list.
 */
using System.Reflection;
using Dralarix.Core.Entities;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;
using Dralarix.WPF.Infrastructure;
using Dralarix.WPF.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace Dralarix.Tests.Desktop;

/// <summary>The technician accounts page and the update-status dialog, over the real services (no WPF type on these paths).</summary>
public class AccountScreensTests
{
    /// <summary>A dialog or snackbar service that notes each call and answers no (false, null).</summary>
    public class Calls<T> : DispatchProxy
    {
        public List<(string Method, object?[] Arguments)> Made { get; } = [];

        /// <summary>
        /// Records the method name and its arguments. It then returns the default of a value return
        /// type (false for bool) and null for any other return type, including void and Task.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            Made.Add((method!.Name, args ?? []));
            return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
        }
    }

    /// <summary>
    /// Each technician is saved in its own unit of work, and the returned user carries the id
    /// assigned on commit.
    /// </summary>
    private static async Task<AppUser> AddTechnicianAsync(IServiceProvider services, string name)
    {
        await using var uow = services.UnitOfWork();
        var user = new AppUser { Name = name, UserName = name, CommissionValue = 10 };
        await uow.Users.AddAsync(user);
        await uow.CommitAsync();
        return user;
    }

    /// <summary>
    /// Polls the condition every 10 ms and fails once 5000 ms of waiting have passed.
    /// </summary>
    private static async Task UntilAsync(Func<bool> done)
    {
        for (var waited = 0; !done(); waited += 10)
        {
            Assert.True(waited < 5000, "the view model's background load did not finish");
            await Task.Delay(10);
        }
    }

    [Fact]
    public async Task Pay_opens_for_the_selected_technician_when_their_statement_failed_to_load()
    {
        using var services = await TestHost.StartAsync();
        await AddTechnicianAsync(services, "أحمد");
        var basim = await AddTechnicianAsync(services, "باسم");
        var dialogs = DispatchProxy.Create<IDialogService, Calls<IDialogService>>();
        var page = new TechnicianAccountsViewModel(services.GetRequiredService<ITechnicianAccountService>(),
            dialogs, DispatchProxy.Create<ISnackbarService, Calls<ISnackbarService>>());
        await page.LoadCommand.ExecuteAsync(null);
        // Applying the period loads a statement for the first listed technician, the one added
        // first.
        await page.ApplyCustomPeriodCommand.ExecuteAsync(null);
        Assert.Equal("أحمد", page.Statement!.Technician.Name);

        // A custom period ending before it starts makes the next statement fail.
        page.SelectedPeriod = page.Periods.Single(p => p.Period == ReportPeriod.Custom);
        page.ToDate = page.FromDate!.Value.AddDays(-1);
        // The case under test is switching to the second technician while the next statement load
        // is set to fail.
        page.SelectedTechnician = page.Technicians.Single(t => t.Id == basim.Id);
        await page.PayCommand.ExecuteAsync(null);

        // Pay must still open exactly one dialog. Its first argument must be the summary of the
        // selected technician, not of the one previously shown.
        var payment = Assert.Single(((Calls<IDialogService>)(object)dialogs).Made);
        Assert.Equal(basim.Id, ((TechnicianSummary)payment.Arguments[0]!).Id);
    }

    [Fact]
    public async Task A_reused_update_dialog_shows_only_the_next_orders_images()
    {
        using var services = await TestHost.StartAsync();
        DeviceOrder first = new() { DeviceName = "A" }, second = new() { DeviceName = "B" };
        await using (var uow = services.UnitOfWork())
        {
            await uow.Devices.AddAsync(first);
            await uow.Devices.AddAsync(second);
            // This first commit assigns the order ids that the image rows then reference.
            await uow.CommitAsync();
            await uow.Images.AddAsync(new DeviceImage { DeviceId = first.Id, Content = [1] });
            await uow.Images.AddAsync(new DeviceImage { DeviceId = second.Id, Content = [2] });
            await uow.CommitAsync();
        }
        // null! fills the dependencies that Initialize and the image load are expected not to
        // touch.
        var dialog = new UpdateStatusViewModel(services.GetRequiredService<Func<IUnitOfWork>>(), services.GetRequiredService<IOrderService>(),
            services.GetRequiredService<IUserSession>(), services.GetRequiredService<ISettingsService>(), null!, null!, null!, null!,
            services.GetRequiredService<IDeviceModelService>());

        dialog.Initialize(first, null);
        await UntilAsync(() => dialog.Images.Count > 0);
        // The dialog is reused for the second order. The wait ends once the second order's image,
        // whose first byte is 2, appears.
        dialog.Initialize(second, null);
        await UntilAsync(() => dialog.Images.Any(i => i[0] == 2));

        // Only that image remains, so the first order's image was cleared.
        Assert.Equal([[2]], dialog.Images);
    }
}
