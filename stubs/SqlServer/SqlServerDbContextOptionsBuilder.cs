// Stand-in for SQL Server on machines where it can't run (see README): the SQL Server options of
// UseSqlServer, applied to EF Core's SQLite provider, and the answer to raw T-SQL batches.
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Storage;

namespace Microsoft.EntityFrameworkCore.Infrastructure;

/// <summary>The SQL Server options callers set, applied to the SQLite provider.</summary>
public class SqlServerDbContextOptionsBuilder
{
    private readonly SqliteDbContextOptionsBuilder _sqlite;

    internal SqlServerDbContextOptionsBuilder(SqliteDbContextOptionsBuilder sqlite) => _sqlite = sqlite;

    /// <summary>
    /// Retries an operation up to 6 times, at most 30 seconds apart (SQL Server's defaults), here
    /// when SQLite reports the database busy or locked. As on SQL Server, a transaction the caller
    /// begins must then run inside Database.CreateExecutionStrategy().
    /// </summary>
    public SqlServerDbContextOptionsBuilder EnableRetryOnFailure()
    {
        _sqlite.ExecutionStrategy(dependencies => new RetryOnBusyExecutionStrategy(dependencies));
        return this;
    }
}

internal sealed class RetryOnBusyExecutionStrategy(ExecutionStrategyDependencies dependencies)
    : ExecutionStrategy(dependencies, 6, TimeSpan.FromSeconds(30))
{
    // SQLITE_BUSY (5) and SQLITE_LOCKED (6) pass once the other writer is done.
    protected override bool ShouldRetryOn(Exception exception) =>
        exception is SqliteException { SqliteErrorCode: 5 or 6 };
}

/// <summary>
/// Raw SQL sent through ExecuteSqlRaw (DbInitializer's schema upgrades and backfills for databases
/// of older builds) is SQL Server's own T-SQL. The stand-in's database is always built from the
/// current model by EnsureCreated, so each such batch is answered as done with no rows, not run.
/// SQL that EF Core generates (queries, SaveChanges, EnsureCreated) runs on SQLite.
/// </summary>
internal sealed class RawSqlServerBatches : DbCommandInterceptor
{
    public static readonly RawSqlServerBatches Instance = new();

    public override InterceptionResult<int> NonQueryExecuting(
        DbCommand command, CommandEventData eventData, InterceptionResult<int> result) =>
        eventData.CommandSource == CommandSource.ExecuteSqlRaw ? InterceptionResult<int>.SuppressWithResult(0) : result;

    public override ValueTask<InterceptionResult<int>> NonQueryExecutingAsync(
        DbCommand command, CommandEventData eventData, InterceptionResult<int> result,
        CancellationToken cancellationToken = default) =>
        ValueTask.FromResult(NonQueryExecuting(command, eventData, result));
}
