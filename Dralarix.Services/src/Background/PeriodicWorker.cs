namespace Dralarix.Services.Background;

/// <summary>
/// Base of the background workers that App starts after each sign-in and stops before sign-out.
/// Start is idempotent and may follow a Stop; each pass runs on the thread pool, one at a time,
/// first after the initial delay and then every interval. A failing pass is skipped until the next one.
/// </summary>
public abstract class PeriodicWorker : IDisposable
{
    private readonly object _gate = new();
    private readonly SemaphoreSlim _pass = new(1, 1);
    private readonly TimeSpan _interval;
    private readonly TimeSpan _initialDelay;
    private CancellationTokenSource? _cts;

    protected PeriodicWorker(TimeSpan interval, TimeSpan? initialDelay = null)
    {
        _interval = interval;
        _initialDelay = initialDelay ?? TimeSpan.FromSeconds(10);
    }

    public void Start()
    {
        lock (_gate)
        {
            if (_cts is not null) return;
            _cts = new CancellationTokenSource();
            _ = LoopAsync(_cts.Token);
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
        }
    }

    /// <summary>Runs one pass now, after any pass already under way.</summary>
    public async Task RunOnceAsync(CancellationToken cancellationToken = default)
    {
        await _pass.WaitAsync(cancellationToken);
        try { await ExecuteAsync(cancellationToken); }
        finally { _pass.Release(); }
    }

    protected abstract Task ExecuteAsync(CancellationToken cancellationToken);

    private async Task LoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(_initialDelay, cancellationToken);
            while (!cancellationToken.IsCancellationRequested)
            {
                try { await RunOnceAsync(cancellationToken); }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { return; }
                catch (Exception) { /* the next pass tries again */ }
                await Task.Delay(_interval, cancellationToken);
            }
        }
        catch (OperationCanceledException) { }
    }

    public void Dispose()
    {
        Stop();
        GC.SuppressFinalize(this);
    }
}
