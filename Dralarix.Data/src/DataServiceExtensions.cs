/*
 * Registers the data layer with dependency injection. It sets up an AppDbContext factory for SQL
 * Server with transient-failure retry. The repository and unit-of-work registrations each build
 * their own context from that factory, and the remaining services are singletons.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Dralarix.Core.Interfaces;
using Dralarix.Data.Context;
using Dralarix.Data.Repositories;

namespace Dralarix.Data;

/// <summary>
/// تسجيل خدمات البيانات: SQL Server/EF Core، وحدة عمل ومستودع أجهزة
/// عابران مع DbContext جديد من DbContextFactory لكل طلب.
/// </summary>
public static class DataServiceExtensions
{
    /// <summary>
    /// Used when the caller passes null, empty or whitespace. It connects with Windows
    /// authentication to localhost and enables multiple active result sets.
    /// </summary>
    public const string DefaultConnectionString =
        "Server=localhost;Database=DralarixDB;Integrated Security=True;TrustServerCertificate=True;MultipleActiveResultSets=True;";

    public static IServiceCollection AddDralarixData(
        this IServiceCollection services,
        string? connectionString = null)
    {
        services.AddDbContextFactory<AppDbContext>(options =>
            options.UseSqlServer(
                string.IsNullOrWhiteSpace(connectionString) ? DefaultConnectionString : connectionString,
                sql => sql.EnableRetryOnFailure()));

        // Each resolution creates a new context, so two resolved units of work never share change
        // tracking.
        services.AddTransient<IUnitOfWork>(provider =>
            new UnitOfWork.UnitOfWork(provider.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext()));

        services.AddTransient<IDeviceRepository>(provider =>
            new DeviceRepository(provider.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext()));

        // A singleton cannot hold a transient context, so long-lived consumers get this delegate
        // and create a fresh unit of work with its own context on every call.
        services.AddSingleton<Func<IUnitOfWork>>(provider =>
        {
            var factory = provider.GetRequiredService<IDbContextFactory<AppDbContext>>();
            return () => new UnitOfWork.UnitOfWork(factory.CreateDbContext());
        });

        services.AddSingleton<ISettingsService, SettingsService>();
        // Safe as a singleton because BackupService keeps only the factory and creates a context
        // per operation.
        services.AddSingleton<IBackupService, BackupService>();
        services.AddSingleton<ILogService, LogService>();
        services.AddSingleton<DbInitializer>();

        return services;
    }
}
