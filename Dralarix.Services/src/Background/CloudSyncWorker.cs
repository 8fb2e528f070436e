using Dralarix.Core.Interfaces;

namespace Dralarix.Services.Background;

/// <summary>
/// Pushes new and changed orders to the tracking website on a timer. Each pass is one
/// SyncPendingAsync batch; orders the remote could not take stay unsynced for the next pass.
/// </summary>
public sealed class CloudSyncWorker : PeriodicWorker
{
    private readonly ICloudTrackingService _tracking;

    public CloudSyncWorker(ICloudTrackingService tracking)
        : base(TimeSpan.FromMinutes(5), TimeSpan.FromSeconds(30))
    {
        _tracking = tracking;
    }

    protected override Task ExecuteAsync(CancellationToken cancellationToken) =>
        _tracking.SyncPendingAsync(cancellationToken);
}
