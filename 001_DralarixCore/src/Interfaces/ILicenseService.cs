using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Licensing;

namespace Dralarix.Core.Interfaces
{
    /// <summary>
    /// العمليات الخاصة بالترخيص والتسجيل: تثبيت الجهاز وإدارة الأكواد.
    /// </summary>
    public interface ILicenseService
    {
        /// <summary>بصمة الجهاز (16 حرفاً سداسياً) — مشتقة من خصائص العتاد (CPU/ديسك/RAM).</summary>
        string GetMachineId();

        /// <summary>الترخيص المحفوظ حالياً (أو null إن لم يوجد).</summary>
        Task<Licensing.License?> GetCurrentAsync();

        /// <summary>التحقق من الترخيص المفعل وإرجاع الحالة التفصيلية.</summary>
        Task<LicenseStatus> ValidateAsync();

        /// <summary>تفعيل كود جديد، وإرجاع الترخيص المترتب عليه.</summary>
        Task<Licensing.License> ActivateAsync(string code);
    }
}
