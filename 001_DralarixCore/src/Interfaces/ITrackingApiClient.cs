using Dralarix.Core.Entities;

namespace Dralarix.Core.Interfaces
{
    /// <summary>
    /// The order is created in the cloud by local id only. OrderKey and OrdersParent come back for
    /// use in later customer updates and payloads.
    /// </summary>
    public interface ITrackingApiClient
    {
        /// <summary>
        /// Returns the order's cloud key and the parent key that groups the customer's orders.
        /// </summary>
        Task<(string OrderKey, string OrdersParent)> CreateOrderAsync(int orderId);
        Task UpdateCustomerAsync(Customer customer, int ordersCount, string ordersParent);
        Task UpdateDeviceAsync(Device device);
        Task DeleteDeviceAsync(Device device);
        Task DeleteCustomerAsync(Customer customer);
    }
}
