using Dralarix.Core.Interfaces;

namespace Dralarix.Services.Background;

/// <summary>
/// مراقب المخزون: on its timer and on each RequestCheck it drafts purchase orders for parts at or
/// below their minimum (IPurchasingService.DraftForLowStockAsync) and raises LowStockDetected with
/// the parts newly drafted. A check asked for while it is stopped runs too; requests that come
/// while one waits fold into it.
/// </summary>
public sealed class StockMonitorWorker : PeriodicWorker, IStockMonitor
{
    private readonly IPurchasingService _purchasing;
    private readonly IUserSession _session;
    private int _checkPending;

    public StockMonitorWorker(IPurchasingService purchasing, IUserSession session)
        : base(TimeSpan.FromMinutes(15))
    {
        _purchasing = purchasing;
        _session = session;
    }

    public event EventHandler<IReadOnlyList<LowStockAlert>>? LowStockDetected;

    public void RequestCheck()
    {
        if (Interlocked.Exchange(ref _checkPending, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            try { await RunOnceAsync(); }
            catch (Exception) { /* the timer's next pass tries again */ }
        });
    }

    protected override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // Cleared as the pass starts, so a change made during the pass asks for another.
        Interlocked.Exchange(ref _checkPending, 0);
        var alerts = await _purchasing.DraftForLowStockAsync(_session.UserName, cancellationToken);
        if (alerts.Count > 0) LowStockDetected?.Invoke(this, alerts);
    }
}
