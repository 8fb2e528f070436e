/*
 * Declares the members a WhatsApp sender exposes: phone cleaning, message building from a template
 * and a device order, send-URI building, and async sending of plain or template messages.
 * MessageProcessed reports each message's outcome as a WhatsAppSendResult.
 */
using Dralarix.Core.Entities;
using Dralarix.Core.Models;

namespace Dralarix.Core.Interfaces
{
    /// <summary>نتيجة إرسال واتساب منفردة أثناء بث رسالة جماعية.</summary>
    public record WhatsAppSendResult(string Phone, bool Success, string? Error = null);

    /// <summary>حالة ربط حساب واتساب + اسم/رقم/صورة الحساب المرتبط.</summary>
    public record WhatsAppAccountInfo(bool IsConnected, string? Name, string? Phone, byte[]? ProfilePicture, DateTime? CheckedAt, string? StatusMessage)
    {
        /// <summary>
        /// A single shared instance with IsConnected false and every account field null, except the
        /// "not linked yet" status message.
        /// </summary>
        public static WhatsAppAccountInfo NotLinked { get; } = new(false, null, null, null, null, "لم يُربط حساب واتساب بعد");
    }

    public interface IWhatsAppService
    {
        /// <summary>يطلق عند معالجة كل رسالة (نجاح/فشل).</summary>
        event EventHandler<WhatsAppSendResult>? MessageProcessed;

        string CleanPhoneNumber(string rawPhone);
        string BuildMessage(WhatsAppTemplate template, DeviceOrder order);
        string BuildSendUri(string cleanPhone, string message, bool useWeb);
        Task<bool> SendAsync(string phone, string message, CancellationToken cancellationToken = default);
        Task<bool> SendTemplateAsync(WhatsAppTemplate template, DeviceOrder order, CancellationToken cancellationToken = default);
    }
}
