namespace Dralarix.WPF;

/// <summary>
/// The connection string comes from the environment variable or a file next to the exe.
/// </summary>
public static class AppConfig
{
    private const string ConnectionEnvironmentVariable = "DRALARIX_CONNECTION";
    private const string ConnectionFileName = "connection.txt";

    /// <summary>
    /// Resolves the database connection string. The DRALARIX_CONNECTION environment
    /// variable wins, then a connection.txt next to the exe (which is also where the
    /// connection settings screen saves it). Returns null if none is set.
    /// </summary>
    public static string? GetConnectionString()
    {
        var fromEnv = Environment.GetEnvironmentVariable(ConnectionEnvironmentVariable);
        // A blank or whitespace-only variable counts as unset and does not hide the file.
        if (!string.IsNullOrWhiteSpace(fromEnv))
        {
            return fromEnv;
        }

        var file = Path.Combine(AppContext.BaseDirectory, ConnectionFileName);
        if (File.Exists(file))
        {
            // Surrounding whitespace and newlines are trimmed; a file holding only whitespace
            // counts as unset.
            var content = File.ReadAllText(file).Trim();
            if (content.Length > 0)
            {
                return content;
            }
        }

        return null;
    }

    /// <summary>True when the connection string is pinned by the environment variable.</summary>
    public static bool IsSetByEnvironment =>
        !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(ConnectionEnvironmentVariable));

    /// <summary>Saves a connection string the user entered in the connection settings screen.</summary>
    public static void SaveConnectionString(string connectionString)
        => File.WriteAllText(Path.Combine(AppContext.BaseDirectory, ConnectionFileName), connectionString);
}
