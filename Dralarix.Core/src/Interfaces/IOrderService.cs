/*
 * Declares repair-order operations: creating one device order from its lines and optional image
 * bytes, creating a service invoice for one customer that covers several devices with a deposit,
 * updating an order's status from a request, and deleting a device.
 */
using Dralarix.Core.Enums;
using Dralarix.Core.Entities;
using Dralarix.Core.Models;

namespace Dralarix.Core.Interfaces;

public interface IOrderService
{
    Task<DeviceOrder> CreateAsync(DeviceOrder order, IReadOnlyList<OrderLineInput> lines, string userName, IReadOnlyList<byte[]>? images = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// The deposit's payment method is cash when the caller does not pass one.
    /// </summary>
    Task<ServiceInvoice> CreateInvoiceAsync(string customerName, string? customerPhone, IReadOnlyList<NewDeviceRequest> devices, decimal deposit, string userName, PaymentMethod depositMethod = PaymentMethod.Cash, CancellationToken cancellationToken = default);
    Task<DeviceOrder> UpdateStatusAsync(StatusUpdateRequest request, string userName, CancellationToken cancellationToken = default);

    /// <summary>حذف جهاز. الخيار <paramref name="externalParts"/> يحدد مصير القطع الخارجية.</summary>
    Task DeleteAsync(int deviceId, string userName, ExternalPartsDisposition? externalParts = null, CancellationToken cancellationToken = default);
}
