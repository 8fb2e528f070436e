// Stand-in for SQL Server on machines where it can't run (see README): Microsoft.Data.SqlClient's
// connection and command, handed on to the SQLite file of the database named (Microsoft.Data.Sqlite).
using Microsoft.Data.Sqlite;

namespace Microsoft.Data.SqlClient;

/// <summary>
/// A connection to the database the connection string names (Initial Catalog; <c>master</c> when
/// blank). Every database but <c>master</c> must exist, as on SQL Server.
/// </summary>
public sealed class SqlConnection : IDisposable, IAsyncDisposable
{
    private readonly SqliteConnection _connection;

    public SqlConnection(string connectionString)
    {
        ConnectionString = connectionString;
        Database = StandInServer.DatabaseName(new SqlConnectionStringBuilder(connectionString));
        _connection = new SqliteConnection(StandInServer.SqliteConnectionString(connectionString));
    }

    public string ConnectionString { get; }

    public string Database { get; }

    /// <summary>The version of the SQLite engine that stands in for the server.</summary>
    public string ServerVersion => _connection.ServerVersion;

    /// <summary>Closes the idle pooled connections, EF Core's included.</summary>
    public static void ClearAllPools() => SqliteConnection.ClearAllPools();

    public async Task OpenAsync(CancellationToken cancellationToken = default)
    {
        if (Database != StandInServer.Master && !File.Exists(StandInServer.DatabaseFile(Database)))
            throw new SqlException($"Cannot open database \"{Database}\" requested by the login. The login failed.", 4060);
        try
        {
            await _connection.OpenAsync(cancellationToken);
        }
        catch (SqliteException ex)
        {
            throw new SqlException(ex.Message, ex.SqliteErrorCode, ex);
        }
    }

    public SqlCommand CreateCommand() => new(_connection.CreateCommand());

    public void Dispose() => _connection.Dispose();

    public ValueTask DisposeAsync() => _connection.DisposeAsync();
}

/// <summary>
/// A batch sent through <see cref="SqlConnection"/>: BACKUP/RESTORE DATABASE copies the database
/// file (see <see cref="StandInServer.TryBackupOrRestore"/>); any other SQL runs on SQLite.
/// </summary>
public sealed class SqlCommand : IDisposable, IAsyncDisposable
{
    private readonly SqliteCommand _command;

    internal SqlCommand(SqliteCommand command) => _command = command;

    public string CommandText
    {
        get => _command.CommandText;
        set => _command.CommandText = value;
    }

    public int CommandTimeout
    {
        get => _command.CommandTimeout;
        set => _command.CommandTimeout = value;
    }

    public SqliteParameterCollection Parameters => _command.Parameters;

    public async Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // SQL Server answers -1 for a batch that changes no rows by INSERT/UPDATE/DELETE.
            return StandInServer.TryBackupOrRestore(CommandText, Parameters)
                ? -1
                : await _command.ExecuteNonQueryAsync(cancellationToken);
        }
        catch (SqliteException ex)
        {
            throw new SqlException(ex.Message, ex.SqliteErrorCode, ex);
        }
    }

    public void Dispose() => _command.Dispose();

    public ValueTask DisposeAsync() => _command.DisposeAsync();
}
