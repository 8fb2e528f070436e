/*
 * Update contract: exposes the local version, checks for an update with a possibly null result,
 * and downloads one with optional progress reporting, returning a string.
 */
namespace Dralarix.Core.Updates;

public interface IUpdateService
{
    Version LocalVersion { get; }

    Task<UpdateInfo?> CheckAsync(CancellationToken cancellationToken = default);

    Task<string> DownloadAsync(UpdateInfo update, IProgress<UpdateDownloadProgress>? progress, CancellationToken cancellationToken = default);
}
