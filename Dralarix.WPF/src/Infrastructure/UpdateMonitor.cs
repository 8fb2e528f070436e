using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Updates;
using Dralarix.WPF.ViewModels;
using Dralarix.WPF.Views;

namespace Dralarix.WPF.Infrastructure;

/// <summary>
/// Checks the update server shortly after launch and then on an interval, and
/// presents the update window when a newer build appears.
/// </summary>
public sealed class UpdateMonitor
{
    private static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(4);

    private readonly IServiceProvider _services;
    private readonly DispatcherTimer _timer;

    /// <summary>
    /// Updates the technician closed the window on, kept until a NEWER build
    /// appears — someone tapping "later" must not be asked again at the next check.
    /// </summary>
    private Version? _dismissedVersion;

    private bool _busy;

    /// <summary>
    /// Must be created on the UI thread while Application.Current exists, since the timer runs on
    /// its dispatcher.
    /// </summary>
    public UpdateMonitor(IServiceProvider services)
    {
        _services = services;
        _timer = new DispatcherTimer(DispatcherPriority.Background,
            System.Windows.Application.Current.Dispatcher)
        {
            Interval = FirstCheckDelay
        };
        _timer.Tick += async (_, _) =>
        {
            // The first tick comes after eight seconds; every later one comes four hours apart.
            _timer.Interval = CheckInterval;
            await CheckAsync(manual: false);
        };
    }

    public void Start() => _timer.Start();

    public void Stop() => _timer.Stop();

    /// <summary>
    /// Checks for an update. A manual check always reports the outcome; background
    /// checks reach users through the update window.
    /// </summary>
    public async Task CheckAsync(bool manual)
    {
        // Only one check at a time. This flag is safe without locking only because every caller
        // runs on the UI thread.
        if (_busy)
        {
            return;
        }

        _busy = true;
        try
        {
            var updates = _services.GetRequiredService<IUpdateService>();
            var update = await updates.CheckAsync();
            // An update is shown when the check is manual, when nothing was dismissed, or when it
            // is newer than the dismissed build. If 2.1 was dismissed, a background check shows
            // 2.2 but not 2.1 again.
            if (update is not null && (manual || _dismissedVersion is null || update.NewVersion > _dismissedVersion))
            {
                // The update window is marshalled onto the dispatcher, and the await waits until
                // that modal window has closed.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => ShowUpdate(updates, update));
                return;
            }

            if (manual)
            {
                var local = updates.LocalVersion;
                // Only manual checks report "nothing to do". The message covers both being up to
                // date and an unreachable server, since the update service returns null in both
                // cases.
                _services.GetRequiredService<ISnackbarService>().Show(
                    $"أنت تستخدم أحدث إصدار (v{local.Major}.{local.Minor}.{local.Build}) — أو تعذر الوصول لسيرفر التحديثات");
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceError("Update check failed: {0}", ex);

            // Logging can fail as well, for example without a database, so its own failure is
            // swallowed and the original error is still reported.
            try
            {
                await _services.GetRequiredService<ILogService>()
                    .LogEventAsync("تعذر فحص التحديثات", ex.Message);
            }
            catch (Exception)
            {
                // No database to log to either — nothing more to do quietly.
            }

            // The technician pressed the button and must hear the outcome.
            if (manual)
            {
                _services.GetRequiredService<ISnackbarService>()
                    .Show("تعذر فحص التحديثات: " + ex.Message);
            }
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Opens the update prompt as a child of the active window — like every
    /// other dialog, never as an independent top-level window.
    /// </summary>
    private void ShowUpdate(IUpdateService updates, UpdateInfo update)
    {
        // Owned by an active, visible window; a hidden main window cannot own it, so without a
        // visible owner the window is centred on screen instead.
        var host = System.Windows.Application.Current.Windows.OfType<System.Windows.Window>()
                       .FirstOrDefault(w => w.IsActive && w.IsVisible)
                   ?? (System.Windows.Application.Current.MainWindow is { } main && main.IsVisible
                       ? main
                       : null);

        var window = new UpdateWindow(new UpdateViewModel(updates, update));
        if (host is not null)
        {
            window.Owner = host;
        }
        else
        {
            window.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
        }

        // Activated on load so that a prompt from a background check comes to the front.
        window.Loaded += (_, _) => window.Activate();
        // Any result other than true, including closing the window, counts as "later".
        if (window.ShowDialog() != true)
        {
            // Dismissed ("later") — stop nagging about this exact build.
            _dismissedVersion = update.NewVersion;
        }
    }
}
