using Dralarix.Core.Entities;

namespace Dralarix.Core.Interfaces
{
    /// <summary>
    /// OrdersCount is returned alongside the customer, so callers need no separate count query.
    /// </summary>
    public record CustomerLookup(Customer Customer, int OrdersCount);

    /// <summary>
    /// Each member takes a local id and keeps the cloud copy of that record in step with the local
    /// data.
    /// </summary>
    public interface IRepairTrackingService
    {
        // تجهيز وتفعيل الأمر في السحابة
        Task ProvisionAndActivateOrderAsync(int orderId);
        // تحديث حالة الجهاز في السحابة
        Task UpdateDeviceStatusAsync(int deviceId);
        // حذف الجهاز من السحابة
        Task DeleteDeviceAsync(int deviceId);
        // تحديث هواتف العميل
        Task UpdateCustomerPhonesAsync(int customerId);
        // حذف العميل من السحابة
        Task DeleteCustomerAsync(int customerId);
        // البحث عن عميل بالهاتف
        Task<CustomerLookup?> FindCustomerByPhoneAsync(string phone);
    }
}
