using Dralarix.Core.Entities;
using Dralarix.Core.Interfaces;
using Dralarix.Data;
using Dralarix.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Dralarix.Tests;

/// <summary>
/// The program's services as App.ConfigureServices joins them, over a database of the test's own
/// (off Windows the SQL Server stand-in keeps it as a SQLite file named after the database).
/// </summary>
public static class TestHost
{
    /// <summary>A connection string naming a database no other test uses.</summary>
    public static string NewDatabase() =>
        $"Server=localhost;Database=DralarixTest_{Guid.NewGuid():N};Integrated Security=True;TrustServerCertificate=True;";

    /// <summary>
    /// Services over <paramref name="connectionString"/> (a new database when null), with a session
    /// signed in as <paramref name="userName"/> (signed out when null).
    /// </summary>
    public static ServiceProvider Build(string? connectionString = null, string? userName = "admin")
    {
        var services = new ServiceCollection();
        services.AddDralarixData(connectionString ?? NewDatabase());
        services.AddDralarixServices();
        var provider = services.BuildServiceProvider();
        if (userName is not null)
            provider.GetRequiredService<IUserSession>().SignIn(new AppUser { UserName = userName, IsAdmin = true });
        return provider;
    }

    /// <summary><see cref="Build"/> on a new database, started as the program starts it (DbInitializer.InitializeAsync).</summary>
    public static async Task<ServiceProvider> StartAsync(string? userName = "admin")
    {
        var services = Build(userName: userName);
        await services.GetRequiredService<DbInitializer>().InitializeAsync();
        return services;
    }

    /// <summary>A new unit of work, as the program's view models and services take one.</summary>
    public static IUnitOfWork UnitOfWork(this IServiceProvider services) => services.GetRequiredService<Func<IUnitOfWork>>()();

    /// <summary>
    /// A new database on which the first admin has been created and signed in, as on the program's
    /// first run.
    /// </summary>
    public static async Task<ServiceProvider> OpenShopAsync()
    {
        var services = await StartAsync(userName: null);
        var admin = await services.GetRequiredService<DbInitializer>().CreateFirstAdminAsync("مركز النور", "المدير", "admin", "secret");
        services.GetRequiredService<IUserSession>().SignIn(admin);
        return services;
    }
}
