// Stand-in for SQL Server on machines where it can't run (see README): Microsoft.Data.SqlClient's
// connection string builder, reading and writing SQL Server style connection strings.
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;

namespace Microsoft.Data.SqlClient;

/// <summary>
/// Parses and builds SQL Server connection strings; synonyms (Server, Database, UID, ...) are
/// stored under SqlClient's own keywords (Data Source, Initial Catalog, User ID, ...).
/// </summary>
public sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
{
    // Every keyword in any casing, synonyms included, to the one SqlClient writes.
    private static readonly Dictionary<string, string> Keywords = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Data Source"] = "Data Source",
        ["Initial Catalog"] = "Initial Catalog",
        ["Integrated Security"] = "Integrated Security",
        ["User ID"] = "User ID",
        ["Password"] = "Password",
        ["Connect Timeout"] = "Connect Timeout",
        ["Trust Server Certificate"] = "Trust Server Certificate",
        ["Multiple Active Result Sets"] = "Multiple Active Result Sets",
        ["Server"] = "Data Source",
        ["Address"] = "Data Source",
        ["Addr"] = "Data Source",
        ["Network Address"] = "Data Source",
        ["Database"] = "Initial Catalog",
        ["Trusted_Connection"] = "Integrated Security",
        ["UID"] = "User ID",
        ["User"] = "User ID",
        ["PWD"] = "Password",
        ["Connection Timeout"] = "Connect Timeout",
        ["Timeout"] = "Connect Timeout",
        ["TrustServerCertificate"] = "Trust Server Certificate",
        ["MultipleActiveResultSets"] = "Multiple Active Result Sets",
    };

    public SqlConnectionStringBuilder()
    {
    }

    public SqlConnectionStringBuilder(string connectionString)
    {
        ConnectionString = StandInServer.SqlServerConnectionString(connectionString);
    }

    [AllowNull]
    public override object this[string keyword]
    {
        get => base[Keywords.GetValueOrDefault(keyword, keyword)];
        set => base[Keywords.GetValueOrDefault(keyword, keyword)] = value;
    }

    public string DataSource { get => Text("Data Source"); set => this["Data Source"] = value; }

    public string InitialCatalog { get => Text("Initial Catalog"); set => this["Initial Catalog"] = value; }

    public string UserID { get => Text("User ID"); set => this["User ID"] = value; }

    public string Password { get => Text("Password"); set => this["Password"] = value; }

    public bool IntegratedSecurity
    {
        get => Text("Integrated Security").ToLowerInvariant() is "true" or "yes" or "sspi";
        set => this["Integrated Security"] = value;
    }

    public bool TrustServerCertificate
    {
        get => Text("Trust Server Certificate").ToLowerInvariant() is "true" or "yes";
        set => this["Trust Server Certificate"] = value;
    }

    public bool MultipleActiveResultSets
    {
        get => Text("Multiple Active Result Sets").ToLowerInvariant() is "true" or "yes";
        set => this["Multiple Active Result Sets"] = value;
    }

    /// <summary>Seconds to wait for the server; 15 when not given, as in SqlClient.</summary>
    public int ConnectTimeout
    {
        get => int.TryParse(Text("Connect Timeout"), out int seconds) ? seconds : 15;
        set => this["Connect Timeout"] = value;
    }

    private string Text(string keyword) =>
        TryGetValue(keyword, out object? value) ? Convert.ToString(value) ?? "" : "";
}
