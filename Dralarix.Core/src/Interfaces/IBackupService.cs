/*
 * Writes the data to a file path and reads it back from one, asynchronously and cancellably.
 */
namespace Dralarix.Core.Interfaces;

/// <summary>نسخة احتياطية واستعادة لقاعدة البيانات.</summary>
public interface IBackupService
{
    Task BackupAsync(string filePath, CancellationToken cancellationToken = default);

    Task RestoreAsync(string filePath, CancellationToken cancellationToken = default);
}
