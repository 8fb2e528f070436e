using Dralarix.Core.Entities;
using Dralarix.Core.Enums;

namespace Dralarix.Core.Interfaces
{
    /// <summary>نتيجة إرسال واتساب منفردة أثناء بث رسالة جماعية.</summary>
    public record WhatsAppSendResult(string Phone, bool Success, string? Error = null);

    /// <summary>حالة ربط حساب واتساب + اسم/رقم/صورة الحساب المرتبط.</summary>
    public record WhatsAppAccountInfo(bool IsConnected, string? Name, string? Phone, byte[]? ProfilePicture, DateTime? CheckedAt, string? StatusMessage)
    {
        /// <summary>
        /// One shared instance for the unlinked state. IsConnected is false, every account field is
        /// null and only StatusMessage is set.
        /// </summary>
        public static WhatsAppAccountInfo NotLinked { get; } = new(false, null, null, null, null, "لم يُربط حساب واتساب بعد");
    }

    /// <summary>إرسال رسائل WhatsApp.</summary>
    public interface IWhatsAppService
    {
        /// <summary>قائمة قوالب الرسائل المعرفة.</summary>
        Task<List<MessageTemplate>> GetTemplatesAsync();

        /// <summary>إرسال رسالة مخصصة لأمر صيانة باستخدام قالب بالاسم المحدد.</summary>
        Task SendNotificationAsync(int orderId, string templateName);

        /// <summary>إرسال رسالة حرة إلى رقم هاتف مباشر مع تحديد نوعها.</summary>
        Task SendDirectMessageAsync(string phone, string message, MessageType messageType = MessageType.Marketing);

        /// <summary>إرسال رسائل جماعية مع فاصل زمني بين الرسائل وإرجاع نتيجة كل رقم.</summary>
        Task<List<WhatsAppSendResult>> SendBulkAsync(IEnumerable<string> phones, string message, int delayMinSeconds = 30, int delayMaxSeconds = 60, MessageType messageType = MessageType.Marketing, IProgress<(int Done, int Total)>? progress = null, CancellationToken cancellationToken = default);

        /// <summary>التحقق من ربط حساب واتساب، مع صورته واسمه.</summary>
        Task<WhatsAppAccountInfo> GetAccountInfoAsync();
    }
}
