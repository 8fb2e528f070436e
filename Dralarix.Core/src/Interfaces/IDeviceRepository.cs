/*
 * Extends the generic repository for repair orders with filtered search, recent, detailed and
 * barcode lookups. It also queries orders for cloud sync, customer lists, paid totals, the next ID
 * and dashboard figures.
 */
using Dralarix.Core.Entities;
using Dralarix.Core.Models;

namespace Dralarix.Core.Interfaces;

public interface IDeviceRepository : IGenericRepository<DeviceOrder>
{
    Task<IReadOnlyList<DeviceOrder>> SearchAsync(DeviceFilter filter, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<DeviceOrder>> GetRecentAsync(int count, CancellationToken cancellationToken = default);
    Task<DeviceOrder?> GetWithDetailsAsync(int id, CancellationToken cancellationToken = default);
    Task<DeviceOrder?> GetByBarcodeAsync(string barcode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a creation cut-off and a cap on how many orders are returned.
    /// </summary>
    Task<IReadOnlyList<DeviceOrder>> GetUnsyncedAsync(DateTime createdSince, int take, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<CustomerInfo>> GetCustomersAsync(int maxCount, CancellationToken cancellationToken = default);

    /// <summary>
    /// Yields one order's paid amount, the kind of value DeviceOrder.ApplyPayments takes to reset
    /// Paid and Remaining.
    /// </summary>
    Task<decimal> GetPaidAmountAsync(int deviceId, CancellationToken cancellationToken = default);

    Task<int> GetNextIdAsync(CancellationToken cancellationToken = default);

    Task<DashboardStats> GetDashboardStatsAsync(CancellationToken cancellationToken = default);
}
