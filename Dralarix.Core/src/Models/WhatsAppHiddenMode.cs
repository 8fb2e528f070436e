/*
 * Two hidden modes for WhatsApp: Headless and OffScreen.
 */
namespace Dralarix.Core.Models;

public enum WhatsAppHiddenMode
{
    Headless,
    OffScreen,
}
