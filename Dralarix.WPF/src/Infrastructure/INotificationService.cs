/*
 * Shows a notification made of a title and a message.
 */
namespace Dralarix.WPF.Infrastructure;

public interface INotificationService
{
    void Show(string title, string message);
}
