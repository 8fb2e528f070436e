// Stand-in for SQL Server on machines where it can't run (see README): EF Core's UseSqlServer,
// handed on to the SQLite provider (Microsoft.EntityFrameworkCore.Sqlite) over the database file
// that the connection string names.
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Microsoft.EntityFrameworkCore;

public static class SqlServerDbContextOptionsExtensions
{
    /// <summary>
    /// Points the context at the stand-in's SQLite file for the database the connection string
    /// names (see Microsoft.Data.SqlClient.SqlConnection); EF Core's own SQL runs there.
    /// </summary>
    public static DbContextOptionsBuilder UseSqlServer(
        this DbContextOptionsBuilder optionsBuilder,
        string? connectionString,
        Action<SqlServerDbContextOptionsBuilder>? sqlServerOptionsAction = null)
    {
        Action<SqliteDbContextOptionsBuilder> sqliteOptionsAction =
            sqlite => sqlServerOptionsAction?.Invoke(new SqlServerDbContextOptionsBuilder(sqlite));
        if (connectionString is null)
            optionsBuilder.UseSqlite(sqliteOptionsAction);
        else
            optionsBuilder.UseSqlite(StandInServer.SqliteConnectionString(connectionString), sqliteOptionsAction);
        return optionsBuilder
            .ReplaceService<IModelCustomizer, RowVersions.ModelCustomizer>()
            .AddInterceptors(RawSqlServerBatches.Instance, RowVersions.Instance);
    }

    public static DbContextOptionsBuilder<TContext> UseSqlServer<TContext>(
        this DbContextOptionsBuilder<TContext> optionsBuilder,
        string? connectionString,
        Action<SqlServerDbContextOptionsBuilder>? sqlServerOptionsAction = null)
        where TContext : DbContext
        => (DbContextOptionsBuilder<TContext>)UseSqlServer((DbContextOptionsBuilder)optionsBuilder, connectionString, sqlServerOptionsAction);
}
