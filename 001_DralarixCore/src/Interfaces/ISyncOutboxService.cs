namespace Dralarix.Core.Interfaces
{
    /// <summary>
    /// Each Enqueue call records pending work by local id, and ProcessPendingAsync sends whatever
    /// is waiting.
    /// </summary>
    public interface ISyncOutboxService
    {
        Task EnqueueActivationAsync(int orderId);
        Task EnqueueDeviceStatusAsync(int deviceId);
        Task EnqueueCustomerPhonesAsync(int customerId);
        Task EnqueueDeleteDeviceAsync(int deviceId);
        Task EnqueueDeleteCustomerAsync(int customerId);
        Task ProcessPendingAsync();
    }
}
