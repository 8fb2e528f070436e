/*
 * Declares a unit of work that groups the entity repositories behind one object, so services reach
 * these tables through a single instance. Changes are saved through CommitAsync.
 * ExecuteInTransactionAsync runs a caller's async operation inside a transaction and can return
 * that operation's result. The object can be disposed both synchronously and asynchronously.
 */
using Dralarix.Core.Entities;

namespace Dralarix.Core.Interfaces;

/// <summary>
/// وحدة العمل: واجهة مجردة عن مزوّد قاعدة البيانات.
/// </summary>
public interface IUnitOfWork : IAsyncDisposable, IDisposable
{
    IDeviceRepository Devices { get; }
    IGenericRepository<InventoryItem> Inventory { get; }
    IGenericRepository<ServiceItem> Services { get; }
    IGenericRepository<Supplier> Suppliers { get; }
    IGenericRepository<SupplierTransaction> SupplierTransactions { get; }
    IGenericRepository<StockMovement> StockMovements { get; }
    IGenericRepository<WasteRecord> WasteRecords { get; }
    IGenericRepository<DevicePayment> Payments { get; }
    IGenericRepository<AppUser> Users { get; }
    IGenericRepository<DeviceType> DeviceTypes { get; }
    IGenericRepository<AppSettings> Settings { get; }
    IGenericRepository<DeviceImage> Images { get; }
    IGenericRepository<Customer> Customers { get; }
    IGenericRepository<ServiceInvoice> Invoices { get; }
    IGenericRepository<DeviceOrderLine> OrderLines { get; }
    IGenericRepository<PurchaseOrder> PurchaseOrders { get; }
    IGenericRepository<PurchaseOrderLine> PurchaseOrderLines { get; }

    /// <summary>
    /// Generic access for entity types that have no dedicated property above; T must be a reference
    /// type.
    /// </summary>
    IGenericRepository<T> Repository<T>() where T : class;

    Task<int> CommitAsync(CancellationToken cancellationToken = default);
    Task ExecuteInTransactionAsync(Func<Task> operation, CancellationToken cancellationToken = default);
    Task<TResult> ExecuteInTransactionAsync<TResult>(Func<Task<TResult>> operation, CancellationToken cancellationToken = default);
}
