using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Dralarix.Data.Context;

/// <summary>
/// Powers the design-time tooling (<c>dotnet ef migrations ...</c>): it lets EF Core
/// build an <see cref="AppDbContext"/> without the application's service container.
/// The connection string comes from <c>DRALARIX_CONNECTION</c> when set, otherwise a
/// local default is used.
/// </summary>
public class AppDbContextFactory : IDesignTimeDbContextFactory<AppDbContext>
{
    /// <summary>
    /// EF Core tooling calls this with any extra command-line arguments; they are ignored here, so
    /// the database can only be chosen through the environment variable.
    /// </summary>
    public AppDbContext CreateDbContext(string[] args)
    {
        string connectionString = Environment.GetEnvironmentVariable("DRALARIX_CONNECTION")
            ?? DataServiceExtensions.DefaultConnectionString;

        // Only the SQL Server provider is configured, so migrations generated through this factory
        // target SQL Server.
        var optionsBuilder = new DbContextOptionsBuilder<AppDbContext>();
        optionsBuilder.UseSqlServer(connectionString);
        return new AppDbContext(optionsBuilder.Options);
    }
}
