/*
 * Holds the WhatsApp sending settings and the editable message templates for each notification
 * kind. Each kind keeps a list of variants with brace placeholders such as {CustomerName} and
 * {ReceiptNumber}. Every kind starts with three variants, except OrderFinished, which starts with
 * one. GetTemplates and SetTemplates map a WhatsAppTemplate value to the matching list property,
 * so both must name the same property for each kind. Reads return a filtered copy, and writes
 * replace the whole list. The feedback and reminder settings default to on, after 24 hours and 3
 * days respectively.
 */
using System.Collections.Generic;
using System.Linq;

namespace Dralarix.Core.Models
{
    /// <summary>
    /// إعدادات WhatsApp API المدمج.
    /// </summary>
    public class WhatsAppOptions
    {
        /// <summary>
        /// المجلد الذي يخزن جلسة تسجيل الدخول في WhatsApp Web.
        /// </summary>
        public string SessionDirectory { get; set; }

        /// <summary>
        /// رمز الدولة الافتراضي المستخدم لتطبيع أرقام الهواتف المدخلة محلياً
        /// </summary>
        public string DefaultCountryCode { get; set; } = "966";

        /// <summary>
        /// وضع إخفاء الواجهة لحماية الخصوصية.
        /// </summary>
        public WhatsAppHiddenMode HiddenMode { get; set; }

        /// <summary>
        /// الرجوع إلى تطبيق WhatsApp المكتبي عند تعذّر الإرسال.
        /// </summary>
        public bool FallbackToDesktopApp { get; set; } = true;

        #region قوالب الرسائل الافتراضية

        /// <summary>قوالب رسالة الاستلام (عند إضافة الجهاز).</summary>
        public List<string> DeviceReceivedTemplates { get; set; } = new List<string>
        {
            "مرحباً {CustomerName}،\nتم استلام جهازكم ({DeviceName}) بإيصال رقم {ReceiptNumber}.\nالمبلغ المتبقي: {RemainingCost}\nلمتابعة حالة الصيانة: {TrackingLink}",
            "أهلاً {CustomerName} 👋\nوصلنا جهازك {DeviceName} وسُجّل تحت رقم {ReceiptNumber}، وسيبدأ الفني بفحصه قريباً.\nالمتبقي عند الاستلام: {RemainingCost}\nتابع حالة جهازك من هنا: {TrackingLink}",
            "عزيزنا {CustomerName}، شكراً لثقتكم.\nاستلمنا {DeviceName} (إيصال {ReceiptNumber}) وسنوافيكم بكل جديد.\nالمبلغ المتبقي: {RemainingCost}\nرابط متابعة الصيانة: {TrackingLink}"
        };

        /// <summary>قوالب رسالة اكتمال الإصلاح.</summary>
        public List<string> RepairCompletedTemplates { get; set; } = new List<string>
        {
            "مرحباً {CustomerName}،\nتم إصلاح جهازكم ({DeviceName}) وهو جاهز للاستلام.\nالتكلفة النهائية: {FinalCost}\nمدة الضمان: {WarrantyDays} يوم.",
            "بشرى سارة {CustomerName} ✅\nانتهينا من صيانة {DeviceName} ويمكنكم استلامه الآن.\nإجمالي التكلفة: {FinalCost} — مع ضمان {WarrantyDays} يوم.",
            "أهلاً {CustomerName}،\nجهازك {DeviceName} أصبح جاهزاً بعد الصيانة 🎉\nالتكلفة: {FinalCost}، والضمان {WarrantyDays} يوم. بانتظار زيارتك."
        };

        /// <summary>قوالب رسالة القطعة (القطع) المطلوبة للإصلاح مع طلب موافقة الزبون.</summary>
        public List<string> ApprovalRequestTemplates { get; set; } = new List<string>
        {
            "مرحباً {CustomerName}،\nانتهى فحص جهازكم ({DeviceName}) بإيصال رقم {ReceiptNumber}.\nالعطل: {Diagnosis}\nالقطع المطلوبة: {Parts}\nالتكلفة الإجمالية: {FinalCost}\nيرجى الرد بـ (موافق) لبدء الصيانة أو (رفض) لاستلام الجهاز دون صيانة.",
            "أهلاً {CustomerName} 👋\nنتيجة فحص {DeviceName} (إيصال {ReceiptNumber}):\n🔧 العطل: {Diagnosis}\n🧩 القطع: {Parts}\n💰 التكلفة: {FinalCost}\nهل توافق على بدء الصيانة؟ ردّ بـ (موافق) أو (رفض).",
            "عزيزنا {CustomerName}، بعد الفحص الدقيق لجهازكم {DeviceName}:\nالتشخيص: {Diagnosis}\nالقطع اللازمة: {Parts}\nإجمالي التكلفة: {FinalCost}\nبانتظار موافقتكم للبدء (موافق / رفض)."
        };

        /// <summary>قوالب رسالة اكتشاف عطل إضافي أثناء العمل مع طلب موافقة على التكلفة.</summary>
        public List<string> AdditionalFaultTemplates { get; set; } = new List<string>
        {
            "مرحباً {CustomerName}،\nأثناء صيانة جهازك ({DeviceName}) اكتشفنا عطلاً إضافياً وهو: {AdditionalFault}.\nالتكلفة الإجمالية الجديدة ستكون: {FinalCost}\nنرجو تأكيد موافقتك لنكمل العمل (موافق / رفض).",
            "أهلاً {CustomerName} 👋\nخلال العمل على {DeviceName} (إيصال {ReceiptNumber}) ظهر عطل إضافي: {AdditionalFault}.\nإجمالي التكلفة بعد التحديث: {FinalCost}\nهل توافق على إكمال الصيانة؟ ردّ بـ (موافق) أو (رفض).",
            "عزيزنا {CustomerName}، أثناء إصلاح {DeviceName} تبيّن وجود عطل آخر: {AdditionalFault}.\nالتكلفة الإجمالية المحدّثة: {FinalCost}\nبانتظار موافقتكم لنكمل العمل."
        };

        /// <summary>قوالب رسالة تعذّر الإصلاح.</summary>
        public List<string> RepairFailedTemplates { get; set; } = new List<string>
        {
            "مرحباً {CustomerName}،\nنعتذر، تعذر إصلاح جهازكم ({DeviceName}).\n{Notes}\nيمكنكم استلام الجهاز في أي وقت.",
            "عزيزنا {CustomerName}، بعد الفحص الدقيق لـ {DeviceName} تبيّن تعذر إصلاحه للأسف.\n{Notes}\nالجهاز بانتظاركم متى ما ناسبكم.",
            "أهلاً {CustomerName}،\nنأسف لإبلاغكم بأن {DeviceName} غير قابل للإصلاح حالياً.\n{Notes}\nيسعدنا استقبالكم لاستلامه في أي وقت."
        };

        /// <summary>قوالب رسالة إنهاء الأمر (تسليم الجهاز أو إلغاء الصيانة).</summary>
        public List<string> OrderFinishedTemplates { get; set; } = new List<string>
        {
            "مرحباً {CustomerName}،\nتم إغلاق أمر صيانة جهازكم ({DeviceName}) بإيصال رقم {ReceiptNumber}.\nشكراً لتعاملكم معنا."
        };
        /// <summary>قوالب رسالة تذكير الاستلام.</summary>
        public List<string> PickupReminderTemplates { get; set; } = new List<string>
        {
            "مرحباً {CustomerName}،\nنذكّركم بأن جهازكم ({DeviceName}) بإيصال رقم {ReceiptNumber} جاهز للاستلام.\nالمبلغ المتبقي: {RemainingCost}\nبانتظار تشريفكم.",
            "أهلاً {CustomerName} 🌷\nجهازك {DeviceName} (إيصال {ReceiptNumber}) ما زال بانتظارك لدينا بعد الإصلاح.\nالمتبقي: {RemainingCost}. نسعد بزيارتك قريباً.",
            "تذكير لطيف {CustomerName}:\n{DeviceName} جاهز منذ أيام ويمكنكم استلامه في أوقات الدوام.\nرقم الإيصال: {ReceiptNumber} — المبلغ المتبقي: {RemainingCost}"
        };

        /// <summary>قوالب رسالة طلب التقييم بعد الاستلام.</summary>
        public List<string> FeedbackTemplates { get; set; } = new List<string>
        {
            "مرحباً {CustomerName}،\nنتمنى أن يكون جهازكم ({DeviceName}) يعمل بأفضل حال 🌟\nيهمنا رأيكم: كيف تقيّمون خدمتنا من 1 إلى 5؟ ردّكم يساعدنا على التحسن.",
            "أهلاً {CustomerName} 👋\nمرّ يوم على استلامكم {DeviceName}. هل أنتم راضون عن الإصلاح؟\nشاركونا تقييمكم من 1 إلى 5 وأي ملاحظة لديكم.",
            "شكراً لثقتكم {CustomerName} 🙏\nنود معرفة رأيكم في صيانة {DeviceName} (إيصال {ReceiptNumber}).\nقيّموا تجربتكم من 1 إلى 5 بالرد على هذه الرسالة."
        };

        /// <summary>إرسال رسالة التقييم تلقائياً بعد الاستلام.</summary>
        public bool AutoFeedbackEnabled { get; set; } = true;

        /// <summary>عدد الساعات بعد الاستلام قبل إرسال رسالة التقييم تلقائياً.</summary>
        public int FeedbackAfterHours { get; set; } = 24;

        /// <summary>إرسال رسالة التذكير تلقائياً للأجهزة الجاهزة غير المستلمة.</summary>
        public bool AutoReminderEnabled { get; set; } = true;

        /// <summary>عدد الأيام قبل إرسال رسالة التذكير تلقائياً من تاريخ الجاهزية.</summary>
        public int ReminderAfterDays { get; set; } = 3;

        /// <summary>يُرجع القوالب غير الفارغة لتصنيف معين.</summary>
        public IReadOnlyList<string> GetTemplates(WhatsAppTemplate template)
        {
            // Each of the eight handled kinds maps to its own property. Any other value, such as
            // an integer cast to the enum, falls to a new empty list, so the caller gets an empty
            // result instead of an exception.
            var list = template switch
            {
                WhatsAppTemplate.DeviceReceived => DeviceReceivedTemplates,
                WhatsAppTemplate.RepairCompleted => RepairCompletedTemplates,
                WhatsAppTemplate.RepairFailed => RepairFailedTemplates,
                WhatsAppTemplate.PickupReminder => PickupReminderTemplates,
                WhatsAppTemplate.Feedback => FeedbackTemplates,
                WhatsAppTemplate.ApprovalRequest => ApprovalRequestTemplates,
                WhatsAppTemplate.AdditionalFault => AdditionalFaultTemplates,
                WhatsAppTemplate.OrderFinished => OrderFinishedTemplates,
                _ => new List<string>()
            };
            // ToList builds a new list, so changing the returned items never alters the stored
            // templates. Whitespace-only entries are dropped, but the others are returned
            // untrimmed. For example, ["Hi", "  ", ""] gives ["Hi"].
            return list.Where(t => !string.IsNullOrWhiteSpace(t)).ToList();
        }

        /// <summary>يحدّث قوالب تصنيف معين.</summary>
        public void SetTemplates(WhatsAppTemplate template, IEnumerable<string> variants)
        {
            // Blank variants are removed and the rest trimmed, all materialized once, so the
            // stored list does not depend on the caller's sequence. For example, [" Hi
            // {CustomerName} ", "", "  "] stores ["Hi {CustomerName}"]. An all-blank or empty
            // input stores an empty list, after which GetTemplates returns nothing for that kind.
            var cleaned = variants.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim()).ToList();
            // There is no default branch, so an unhandled kind is cleaned and then dropped without
            // changing anything.
            switch (template)
            {
                // Assignment replaces the previous list entirely, including the built-in defaults,
                // rather than adding to it.
                case WhatsAppTemplate.DeviceReceived: DeviceReceivedTemplates = cleaned; break;
                case WhatsAppTemplate.RepairCompleted: RepairCompletedTemplates = cleaned; break;
                case WhatsAppTemplate.RepairFailed: RepairFailedTemplates = cleaned; break;
                case WhatsAppTemplate.PickupReminder: PickupReminderTemplates = cleaned; break;
                case WhatsAppTemplate.Feedback: FeedbackTemplates = cleaned; break;
                case WhatsAppTemplate.ApprovalRequest: ApprovalRequestTemplates = cleaned; break;
                case WhatsAppTemplate.AdditionalFault: AdditionalFaultTemplates = cleaned; break;
                // The single default OrderFinished template is replaced the same way, so saving an
                // empty set leaves this kind with no message.
                case WhatsAppTemplate.OrderFinished: OrderFinishedTemplates = cleaned; break;
            }
        }
        #endregion
    }
}
