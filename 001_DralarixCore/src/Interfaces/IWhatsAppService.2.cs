using Dralarix.Core.Entities;
using Dralarix.Core.Models;

namespace Dralarix.Core.Interfaces;

/// <summary>
/// Builds and sends customer WhatsApp messages from templates.
/// </summary>
public interface IWhatsAppService
{
    /// <summary>يطلق عند معالجة كل رسالة (نجاح/فشل).</summary>
    event EventHandler<WhatsAppSendResult>? MessageProcessed;

    /// <summary>
    /// Normalises a raw phone number; BuildSendUri expects its result.
    /// </summary>
    string CleanPhoneNumber(string rawPhone);
    string BuildMessage(WhatsAppTemplate template, DeviceOrder order);
    /// <summary>
    /// useWeb picks the WhatsApp web link over the app link.
    /// </summary>
    string BuildSendUri(string cleanPhone, string message, bool useWeb);
    Task<bool> SendAsync(string phone, string message, CancellationToken cancellationToken = default);
    /// <summary>
    /// The order supplies the template's values and the customer's phone number.
    /// </summary>
    Task<bool> SendTemplateAsync(WhatsAppTemplate template, DeviceOrder order, CancellationToken cancellationToken = default);
}
