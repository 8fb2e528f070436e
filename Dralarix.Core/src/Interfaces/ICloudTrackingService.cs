/*
 * Builds a tracking link from an ID, cancels a tracking entry, and sends pending or chosen devices
 * to the cloud tracking service.
 */
namespace Dralarix.Core.Interfaces;

public interface ICloudTrackingService
{
    string GetTrackingUrl(string trackingId);
    Task<bool> CancelAsync(string trackingId, CancellationToken cancellationToken = default);

    Task<int> SyncPendingAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyDictionary<int, string>> SyncDevicesAsync(IReadOnlyCollection<int> deviceIds, CancellationToken cancellationToken = default);
}
