/*
 * Runs the first-run setup and sign-in view models in sequence over real services, starting with
 * no user signed in. While no user exists the login screen raises SetupRequired, setup then
 * creates the admin, and login succeeds only with the right password.
 */
using Dralarix.Core.Interfaces;
using Dralarix.Data;
using Dralarix.WPF.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace Dralarix.Tests.Desktop;

/// <summary>The desktop's first-run and sign-in screens, over the real services (no WPF type on these paths).</summary>
public class StartViewModelTests
{
    /// <summary>
    /// Setup and Login build fresh view models from the shared provider, so state passes between
    /// them only through the services.
    /// </summary>
    private static InitialSetupViewModel Setup(IServiceProvider s) => new(
        s.GetRequiredService<DbInitializer>(), s.GetRequiredService<IUserSession>(), s.GetRequiredService<ILogService>());

    private static LoginViewModel Login(IServiceProvider s) => new(
        s.GetRequiredService<IAuthService>(), s.GetRequiredService<IUserSession>(), s.GetRequiredService<DbInitializer>(),
        s.GetRequiredService<ILogService>(), null!);

    [Fact]
    public async Task First_run_creates_the_admin_who_then_signs_in()
    {
        using var services = await TestHost.StartAsync(userName: null);
        var login = Login(services);
        var setupRequired = false;
        login.SetupRequired += (_, _) => setupRequired = true;
        await login.InitializeCommand.ExecuteAsync(null);
        Assert.True(setupRequired);

        var setup = Setup(services);
        setup.CompanyName = "مركز النور";
        setup.AdminName = "المدير";
        // A three-character password is refused: an error message is set and no user is created.
        setup.Password = "123";
        setup.ConfirmPassword = "123";
        await setup.CreateCommand.ExecuteAsync(null);
        Assert.NotNull(setup.ErrorMessage);
        Assert.False(await services.GetRequiredService<DbInitializer>().HasUsersAsync());

        setup.Password = setup.ConfirmPassword = "secret1";
        await setup.CreateCommand.ExecuteAsync(null);
        Assert.Null(setup.ErrorMessage);
        // Setup leaves the new admin signed in, so signing out lets the login check start
        // unauthenticated.
        services.GetRequiredService<IUserSession>().SignOut();

        login = Login(services);
        // Setup never sets a user name, yet the test expects the admin to sign in as admin.
        login.Username = "admin";
        login.Password = "wrong";
        await login.LoginCommand.ExecuteAsync(null);
        Assert.NotNull(login.ErrorMessage);
        Assert.False(services.GetRequiredService<IUserSession>().IsAuthenticated);

        login.Password = "secret1";
        await login.LoginCommand.ExecuteAsync(null);
        Assert.Equal("admin", services.GetRequiredService<IUserSession>().UserName);
    }
}
