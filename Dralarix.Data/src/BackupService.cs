/*
 * Backs up and restores the SQL Server database named in the configured EF Core connection string
 * by running Transact-SQL against master. Both public methods hand a SQL-building delegate to one
 * shared helper. The helper reads the connection string from a short-lived context, bracket-quotes
 * the database name, switches the catalog to master, and runs the command with the file path bound
 * as @path. Server errors reach callers as BusinessRuleException.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;
using Dralarix.Data.Context;

namespace Dralarix.Data;

/// <summary>
/// نسخ احتياطي واستعادة عبر Transact-SQL.
/// تعمل على قاعدة master مع تفريغ مجمع الاتصالات لإنهاء الاتصالات العالقة قبل الاستعادة.
/// </summary>
public class BackupService : IBackupService
{
    /// <summary>
    /// Value is in seconds, so 600 allows ten minutes, well above the 30-second SqlCommand default.
    /// </summary>
    private const int CommandTimeoutSeconds = 600; // مهلة كافية للنسخ الكبيرة

    private readonly IDbContextFactory<AppDbContext> _contextFactory;

    public BackupService(IDbContextFactory<AppDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public Task BackupAsync(string filePath, CancellationToken cancellationToken = default)
    {
        return ExecuteOnMasterAsync(
            database => $"BACKUP DATABASE {database} TO DISK = @path WITH INIT, FORMAT",
            filePath,
            cancellationToken);
    }

    public Task RestoreAsync(string filePath, CancellationToken cancellationToken = default)
    {
        // The check runs on this machine, while RESTORE reads the path on the database server, so
        // it is meaningful only when both see the same file system.
        if (!File.Exists(filePath))
            throw new BusinessRuleException("ملف النسخة الاحتياطية غير موجود");

        // إنهاء جميع الاتصالات المعاد استخدامها كي لا تمنع الاستعادة الاتصال المنفرد.
        SqlConnection.ClearAllPools();

        // ROLLBACK IMMEDIATE rolls back other sessions' open transactions. The CATCH block
        // restores MULTI_USER before rethrowing, so a failed restore does not leave the database
        // limited to one user.
        return ExecuteOnMasterAsync(
            database =>
                $"ALTER DATABASE {database} SET SINGLE_USER WITH ROLLBACK IMMEDIATE; " +
                $"BEGIN TRY RESTORE DATABASE {database} FROM DISK = @path WITH REPLACE; END TRY " +
                $"BEGIN CATCH ALTER DATABASE {database} SET MULTI_USER; THROW; END CATCH; " +
                $"ALTER DATABASE {database} SET MULTI_USER;",
            filePath,
            cancellationToken);
    }

    private async Task ExecuteOnMasterAsync(
        Func<string, string> buildSql,
        string filePath,
        CancellationToken cancellationToken)
    {
        string connectionString;
        // The context is disposed as soon as the connection string is read, because only the
        // string is needed here.
        await using (var context = await _contextFactory.CreateDbContextAsync(cancellationToken))
        {
            connectionString = context.Database.GetConnectionString()
                ?? throw new InvalidOperationException("Connection string is not configured.");
        }

        var builder = new SqlConnectionStringBuilder(connectionString);
        // Closing brackets are doubled so the name stays one identifier: catalog My]Db becomes
        // [My]]Db].
        var database = "[" + builder.InitialCatalog.Replace("]", "]]") + "]";

        // الاتصال بـ master — لا يمكن تنفيذ SINGLE_USER/RESTORE من داخل قاعدة
        // البيانات نفسها. اسم القاعدة مأخوذ من سلسلة الاتصال ومحاط بأقواس، والمسار يمرّر كمعامل.
        builder.InitialCatalog = "master";

        try
        {
            await using var connection = new SqlConnection(builder.ConnectionString);
            await connection.OpenAsync(cancellationToken);

            await using var command = connection.CreateCommand();
            command.CommandText = buildSql(database);
            command.CommandTimeout = CommandTimeoutSeconds;
            command.Parameters.AddWithValue("@path", filePath);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        catch (SqlException ex)
        {
            // Only SqlException is wrapped, with the server message appended; cancellation and
            // other exceptions propagate unchanged.
            throw new BusinessRuleException("فشلت العملية على خادم قاعدة البيانات: " + ex.Message);
        }
    }
}
