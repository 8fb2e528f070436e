namespace Dralarix.Core.Updates;

/// <summary>A newer version that the update server offers, with the installer to download.</summary>
public record UpdateInfo(
    Version NewVersion,
    string NewVersionText,
    string ProductTitle,
    string? ReleaseNotes,
    string DownloadUrl,
    long FileSize,
    string FileSizeFormatted);

/// <summary>Download progress of an installer; TotalBytes is 0 when the server gives no length.</summary>
public record UpdateDownloadProgress(long BytesReceived, long TotalBytes)
{
    public double Percent => TotalBytes > 0 ? BytesReceived * 100.0 / TotalBytes : 0;
}
