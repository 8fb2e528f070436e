using System.Reflection;
using Dralarix.Core.Entities;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;
using Dralarix.WPF.Infrastructure;
using Dralarix.WPF.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace Dralarix.Tests.Desktop;

/// <summary>The technician accounts page, over the real services (no WPF type on these paths).</summary>
public class AccountScreensTests
{
    /// <summary>A dialog or snackbar service that notes each call and answers no (false, null).</summary>
    public class Calls<T> : DispatchProxy
    {
        public List<(string Method, object?[] Arguments)> Made { get; } = [];

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            Made.Add((method!.Name, args ?? []));
            return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
        }
    }

    private static async Task<AppUser> AddTechnicianAsync(IServiceProvider services, string name)
    {
        await using var uow = services.UnitOfWork();
        var user = new AppUser { Name = name, UserName = name, CommissionValue = 10 };
        await uow.Users.AddAsync(user);
        await uow.CommitAsync();
        return user;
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
        await page.ApplyCustomPeriodCommand.ExecuteAsync(null);
        Assert.Equal("أحمد", page.Statement!.Technician.Name);

        // A custom period ending before it starts makes the next statement fail.
        page.SelectedPeriod = page.Periods.Single(p => p.Period == ReportPeriod.Custom);
        page.ToDate = page.FromDate!.Value.AddDays(-1);
        page.SelectedTechnician = page.Technicians.Single(t => t.Id == basim.Id);
        await page.PayCommand.ExecuteAsync(null);

        var payment = Assert.Single(((Calls<IDialogService>)(object)dialogs).Made);
        Assert.Equal(basim.Id, ((TechnicianSummary)payment.Arguments[0]!).Id);
    }
}
