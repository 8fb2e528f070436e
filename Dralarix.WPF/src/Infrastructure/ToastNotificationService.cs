using Microsoft.Toolkit.Uwp.Notifications;

namespace Dralarix.WPF.Infrastructure;

/// <summary>
/// Shows a native Windows toast notification.
/// </summary>
public class ToastNotificationService : INotificationService
{
    /// <summary>
    /// Any exception from building or showing the toast is swallowed, so a failed toast shows
    /// nothing and raises nothing.
    /// </summary>
    public void Show(string title, string message)
    {
        try
        {
            new ToastContentBuilder()
                .AddText(title)
                .AddText(message)
                .Show();
        }
        catch (Exception)
        {
            // Toasts are best-effort; never let a notification crash the app.
        }
    }
}
