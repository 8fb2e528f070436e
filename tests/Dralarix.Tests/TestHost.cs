using Dralarix.Core.Entities;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;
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
        // AddDralarixServices registers the program's session; this one, registered after it, starts signed in.
        services.AddSingleton<IUserSession>(new TestSession(userName is null ? null : new AppUser { UserName = userName, IsAdmin = true }));
        return services.BuildServiceProvider();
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

    private sealed class TestSession(AppUser? user) : IUserSession
    {
        public AppUser? CurrentUser { get; private set; } = user;
        public bool IsAuthenticated => CurrentUser is not null;
        public string UserName => CurrentUser?.UserName ?? string.Empty;
        public void SignIn(AppUser user) => CurrentUser = user;
        public void SignOut() => CurrentUser = null;
        public bool Can(Func<AppUser, bool> permission) => CurrentUser?.Has(permission) ?? false;
        public void Demand(Func<AppUser, bool> permission, string action) { if (!Can(permission)) throw new BusinessRuleException("لا تملك صلاحية " + action); }
        public void Refresh(AppUser user) => CurrentUser = user;
        public event EventHandler? CurrentUserChanged { add { } remove { } }
    }
}
