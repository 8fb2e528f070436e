using Dralarix.Core.Entities;
using Dralarix.Core.Enums;

namespace Dralarix.Core.Interfaces
{
    /// <summary>مضيف موصل بالشبكة (مأخوذ من Zabbix) مع حالة ربطه بأمر صيانة.</summary>
    public record ZabbixHostOption(string HostId, string Name, string ModelName, string? IpAddress, bool AlreadyLinked);

    /// <summary>عنصر في لوحة متابعة الحواسيب (أمر صيانة + جهاز Zabbix المرتبط به إن وُجد).</summary>
    public record ComputerRepairBoardItem(
        int OrderId,
        string InvoiceNo,
        DateTime EntryDate,
        string FullCustomerDetails,
        string DeviceModel,
        DeviceStatus CurrentStatus,
        string? ZabbixHostName,
        string? ZabbixState,
        System.Nullable<System.DateTime> ZabbixLastCheckedAt);

    /// <summary>تكامل الحواسيب مع Zabbix + تقرير الوصول.</summary>
    public interface IComputerMaintenanceService
    {
        /// <summary>هل ميزة الحواسيب مفعلة في الإعدادات؟</summary>
        Task<bool> IsEnabledAsync();

        /// <summary>المضيفون الموصلين بالشبكة المأخوذون من Zabbix مع علامة ربط كل منهم بأمر صيانة.</summary>
        Task<List<ZabbixHostOption>> GetZabbixHostOptionsAsync();

        /// <summary>ربط مضيف Zabbix بأمر صيانة موجود وإنشاء جهاز تابع له.</summary>
        Task<ServicedDevice> AttachZabbixHostAsync(int orderId, string zabbixHostId);

        /// <summary>لوحة متابعة الحواسيب في المعمل (جميع أوامر الصيانة مع جهاز Zabbix المرتبط إن وُجد).</summary>
        Task<List<ComputerRepairBoardItem>> GetRepairBoardAsync();
    }
}
