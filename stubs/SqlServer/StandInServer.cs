// Stand-in for SQL Server on machines where it can't run (see README): the "server" is a folder
// of SQLite files, one per database, reached through Microsoft.Data.Sqlite.
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Microsoft.Data.SqlClient;

/// <summary>
/// The stand-in's server: database <c>X</c> is the SQLite file <c>X.db</c> in <see cref="DataFolder"/>
/// (the folder named by DRALARIX_SQLSTUB_DIR, else one under the temp folder). <c>master</c> always exists.
/// </summary>
internal static class StandInServer
{
    public const string DataFolderVariable = "DRALARIX_SQLSTUB_DIR";
    public const string Master = "master";

    // BACKUP DATABASE [x] TO DISK = @path / RESTORE DATABASE [x] FROM DISK = @path (or a N'...' literal).
    private static readonly Regex BackupOrRestore = new(
        @"\b(?<verb>BACKUP|RESTORE)\s+DATABASE\s+(?:\[(?<name>(?:[^\]]|\]\])+)\]|(?<name>\w+))\s+(?:TO|FROM)\s+DISK\s*=\s*(?<path>@\w+|N?'(?:[^']|'')*')",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // SQLite connection string -> the SQL Server one it stands for, so that a SqlConnectionStringBuilder
    // made from EF's connection string (Database.GetConnectionString()) reads the SQL Server one back.
    private static readonly ConcurrentDictionary<string, string> SqlServerConnectionStrings = new();

    public static string DataFolder =>
        Environment.GetEnvironmentVariable(DataFolderVariable) is { Length: > 0 } folder
            ? folder
            : Path.Combine(Path.GetTempPath(), "Dralarix.SqlServerStandIn");

    public static string DatabaseFile(string database) => Path.Combine(DataFolder, database + ".db");

    public static string DatabaseName(SqlConnectionStringBuilder builder) =>
        string.IsNullOrEmpty(builder.InitialCatalog) ? Master : builder.InitialCatalog;

    /// <summary>The SQLite connection string for the database a SQL Server connection string names.</summary>
    public static string SqliteConnectionString(string sqlServerConnectionString)
    {
        Directory.CreateDirectory(DataFolder);
        string database = DatabaseName(new SqlConnectionStringBuilder(sqlServerConnectionString));
        string sqlite = new SqliteConnectionStringBuilder { DataSource = DatabaseFile(database) }.ToString();
        SqlServerConnectionStrings[sqlite] = sqlServerConnectionString;
        return sqlite;
    }

    public static string SqlServerConnectionString(string connectionString) =>
        SqlServerConnectionStrings.TryGetValue(connectionString, out var sqlServer) ? sqlServer : connectionString;

    /// <summary>
    /// Carries out a batch holding BACKUP or RESTORE DATABASE by copying the database file to or
    /// from the path; the ALTER DATABASE ... SINGLE_USER/MULTI_USER around a restore only drops other
    /// sessions, which here is clearing the connection pools. Returns false for any other batch.
    /// </summary>
    public static bool TryBackupOrRestore(string commandText, SqliteParameterCollection parameters)
    {
        var match = BackupOrRestore.Match(commandText);
        if (!match.Success)
            return false;

        string database = match.Groups["name"].Value.Replace("]]", "]");
        string path = match.Groups["path"].Value;
        if (path.StartsWith('@'))
        {
            path = parameters.Contains(path)
                ? Convert.ToString(parameters[path].Value) ?? ""
                : throw new SqlException($"Must declare the scalar variable \"{path}\".", 137);
        }
        else
        {
            path = path.TrimStart('N', 'n')[1..^1].Replace("''", "'");
        }

        string file = DatabaseFile(database);
        try
        {
            if (match.Groups["verb"].Value.Equals("BACKUP", StringComparison.OrdinalIgnoreCase))
            {
                if (!File.Exists(file))
                    throw new SqlException($"Database '{database}' does not exist. Make sure that the name is entered correctly.", 911);
                File.Delete(path); // WITH INIT, FORMAT: the backup replaces whatever the file held
                Copy(file, path, standalone: true);
            }
            else
            {
                SqliteConnection.ClearAllPools();
                Copy(path, file, standalone: false);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new SqlException($"Cannot open backup device '{path}'. Operating system error: {ex.Message}", 3201, ex);
        }
        return true;
    }

    // SQLite's online backup copies every page, including what still sits in a WAL file, so the
    // copy is the database as it stands. A backup is left in rollback-journal mode, one file alone.
    private static void Copy(string from, string to, bool standalone)
    {
        using var source = new SqliteConnection(new SqliteConnectionStringBuilder
            { DataSource = from, Mode = SqliteOpenMode.ReadWrite, Pooling = false }.ToString());
        using var target = new SqliteConnection(new SqliteConnectionStringBuilder
            { DataSource = to, Pooling = false }.ToString());
        source.Open();
        target.Open();
        source.BackupDatabase(target);
        if (!standalone)
            return;
        using var command = target.CreateCommand();
        command.CommandText = "PRAGMA journal_mode = DELETE";
        command.ExecuteNonQuery();
    }
}
