using Dralarix.Core.Entities;

namespace Dralarix.Core.Interfaces
{
    public interface ISyncPayloadService
    {
        /// <summary>
        /// Returns null when the order does not yet have everything a sync needs.
        /// </summary>
        Task<(Customer Customer, Device Device, MaintenanceOrder Order, string OrdersParent)?> GetReadyOrderContextAsync(int orderId);
        (object Customer, object Device, object Order) BuildSupabasePayload(Customer customer, Device device, MaintenanceOrder order, string orderKey, string ordersParent);
    }
}
