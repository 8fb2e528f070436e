/*
 * Wraps one Material Design snackbar queue whose messages each show for three seconds. The UI
 * binds to Queue, and callers use Show.
 */
using MaterialDesignThemes.Wpf;
using System.Windows;
using System.Windows.Threading;

namespace Dralarix.WPF.Infrastructure;

public class SnackbarService : ISnackbarService
{
    private readonly SnackbarMessageQueue _queue = new(TimeSpan.FromSeconds(3));
    public ISnackbarMessageQueue Queue => _queue;

    public void Show(string message) => _queue.Enqueue(message);
}
