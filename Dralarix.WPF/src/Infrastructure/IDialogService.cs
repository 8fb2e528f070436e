using System.Collections.Generic;
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Models;

namespace Dralarix.WPF.Infrastructure;

public interface IDialogService
{
    bool Confirm(string message, string title);

    /// <summary>مربع حفظ ملف؛ يعيد المسار أو null عند الإلغاء.</summary>
    string? PickSaveFile(string title, string filter, string defaultFileName);

    /// <summary>مربع فتح ملف واحد؛ يعيد المسار أو null عند الإلغاء.</summary>
    string? PickOpenFile(string title, string filter);

    /// <summary>مربع فتح عدة ملفات؛ قائمة فارغة عند الإلغاء.</summary>
    IReadOnlyList<string> PickOpenFiles(string title, string filter);

    /// <summary>
    /// presetStatus preselects a status in the dialog; the return is true when the user confirms.
    /// </summary>
    bool ShowUpdateStatus(DeviceOrder order, DeviceStatus? presetStatus = null);

    /// <summary>يسأل عما يُفعل بالقطع الخارجية؛ null عند الإلغاء.</summary>
    ExternalPartsDisposition? AskExternalPartsDisposition(IReadOnlyList<string> parts);

    bool ShowImageGallery(DeviceOrder order);
    void ShowPattern(DeviceOrder order);
    bool ShowConnectionSettings();
    bool ShowReceiveOrder(PurchaseOrder order);
    void ShowSupplierStatement(int supplierId);
    bool ShowTechnicianPayment(TechnicianSummary technician);
    bool ShowDeviceModelsManager(DevicePlatform? platform = null);
}
