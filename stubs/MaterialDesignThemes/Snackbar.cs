// Stand-in for the NuGet package MaterialDesignThemes (Snackbar, SnackbarMessageQueue,
// ISnackbarMessageQueue), which is not served here.
// The queue keeps the messages in order (Enqueue may be called from any thread); a loaded
// Snackbar bound to it takes them one at a time and shows each for the queue's MessageDuration.
// Messages wait in the queue while no Snackbar is loaded.
// XAML: <md:Snackbar MessageQueue="{Binding ...}"/> (a dark bar; place it e.g. at the bottom).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace MaterialDesignThemes.Wpf;

public interface ISnackbarMessageQueue
{
    void Enqueue(object content);
}

public class SnackbarMessageQueue : ISnackbarMessageQueue
{
    private readonly Queue<object> _pending = new();

    public SnackbarMessageQueue() : this(TimeSpan.FromSeconds(3)) { }

    public SnackbarMessageQueue(TimeSpan messageDuration) => MessageDuration = messageDuration;

    /// <summary>How long each message stays up.</summary>
    public TimeSpan MessageDuration { get; }

    /// <summary>Raised on the enqueuing thread whenever a message is added.</summary>
    internal event EventHandler? MessageQueued;

    public void Enqueue(object content)
    {
        ArgumentNullException.ThrowIfNull(content);
        lock (_pending) _pending.Enqueue(content);
        MessageQueued?.Invoke(this, EventArgs.Empty);
    }

    internal bool TryDequeue(out object? content)
    {
        lock (_pending) return _pending.TryDequeue(out content);
    }
}

public class Snackbar : Border
{
    public static readonly DependencyProperty MessageQueueProperty =
        DependencyProperty.Register(nameof(MessageQueue), typeof(SnackbarMessageQueue), typeof(Snackbar),
            new PropertyMetadata(null, (d, e) => ((Snackbar)d).OnQueueChanged(e.OldValue as SnackbarMessageQueue)));

    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(Snackbar), new PropertyMetadata(false));

    private readonly TextBlock _text = new() { Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    private readonly DispatcherTimer _timer;

    public Snackbar()
    {
        Child = _text;
        Background = new SolidColorBrush(Color.FromRgb(0x32, 0x32, 0x32));
        CornerRadius = new CornerRadius(4);
        Padding = new Thickness(16, 10, 16, 10);
        MinWidth = 288;
        MaxWidth = 568;
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Bottom;
        Visibility = Visibility.Collapsed;
        _timer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher);
        _timer.Tick += (_, _) => ShowNext();
        Loaded += (_, _) => Subscribe(MessageQueue);
        Unloaded += (_, _) => Unsubscribe(MessageQueue);
    }

    public SnackbarMessageQueue? MessageQueue
    {
        get => (SnackbarMessageQueue?)GetValue(MessageQueueProperty);
        set => SetValue(MessageQueueProperty, value);
    }

    /// <summary>True while a message is shown.</summary>
    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    private void OnQueueChanged(SnackbarMessageQueue? old)
    {
        Unsubscribe(old);
        if (IsLoaded) Subscribe(MessageQueue);
    }

    private void Subscribe(SnackbarMessageQueue? queue)
    {
        if (queue is null) return;
        queue.MessageQueued -= OnMessageQueued;
        queue.MessageQueued += OnMessageQueued;
        if (!IsActive) ShowNext();
    }

    private void Unsubscribe(SnackbarMessageQueue? queue)
    {
        if (queue is not null) queue.MessageQueued -= OnMessageQueued;
    }

    private void OnMessageQueued(object? sender, EventArgs e) =>
        Dispatcher.BeginInvoke(() => { if (!IsActive) ShowNext(); });

    /// <summary>Shows the next waiting message, or hides the bar when there is none.</summary>
    private void ShowNext()
    {
        _timer.Stop();
        var queue = MessageQueue;
        if (IsLoaded && queue is not null && queue.TryDequeue(out var content))
        {
            _text.Text = content?.ToString();
            IsActive = true;
            Visibility = Visibility.Visible;
            _timer.Interval = queue.MessageDuration;
            _timer.Start();
        }
        else
        {
            IsActive = false;
            Visibility = Visibility.Collapsed;
            _text.Text = null;
        }
    }
}
