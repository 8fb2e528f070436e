/*
 * Gives callers one shared AppDbContext and hands out repositories built over it, so changes made
 * through any of them are saved together by CommitAsync. Each repository is created on first
 * access and reused for the rest of this unit's life. ExecuteInTransactionAsync runs a caller's
 * work inside a database transaction under the provider's execution strategy, saving before
 * committing and rolling back on any exception. Disposing the unit disposes the context that every
 * repository uses.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Dralarix.Core.Entities;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;
using Dralarix.Data.Context;
using Dralarix.Data.Repositories;

namespace Dralarix.Data.UnitOfWork;

public class UnitOfWork : IUnitOfWork, IAsyncDisposable, IDisposable
{
    private readonly AppDbContext _context;
    /// <summary>
    /// Keyed by entity type, holding one GenericRepository instance per type requested.
    /// </summary>
    private readonly Dictionary<Type, object> _repositories = new();
    private IDeviceRepository? _devices;

    public UnitOfWork(AppDbContext context)
    {
        _context = context;
    }

    public IDeviceRepository Devices => _devices ??= new DeviceRepository(_context);
    public IGenericRepository<InventoryItem> Inventory => Repository<InventoryItem>();
    public IGenericRepository<ServiceItem> Services => Repository<ServiceItem>();
    public IGenericRepository<Supplier> Suppliers => Repository<Supplier>();
    public IGenericRepository<SupplierTransaction> SupplierTransactions => Repository<SupplierTransaction>();
    public IGenericRepository<StockMovement> StockMovements => Repository<StockMovement>();
    public IGenericRepository<WasteRecord> WasteRecords => Repository<WasteRecord>();
    public IGenericRepository<DevicePayment> Payments => Repository<DevicePayment>();
    public IGenericRepository<AppUser> Users => Repository<AppUser>();
    public IGenericRepository<DeviceType> DeviceTypes => Repository<DeviceType>();
    public IGenericRepository<AppSettings> Settings => Repository<AppSettings>();
    public IGenericRepository<DeviceImage> Images => Repository<DeviceImage>();
    public IGenericRepository<Customer> Customers => Repository<Customer>();
    public IGenericRepository<ServiceInvoice> Invoices => Repository<ServiceInvoice>();
    public IGenericRepository<DeviceOrderLine> OrderLines => Repository<DeviceOrderLine>();
    public IGenericRepository<PurchaseOrder> PurchaseOrders => Repository<PurchaseOrder>();
    public IGenericRepository<PurchaseOrderLine> PurchaseOrderLines => Repository<PurchaseOrderLine>();

    public IGenericRepository<T> Repository<T>()
        where T : class
    {
        // Requests for DeviceOrder return the same Devices instance, so both ways of reaching
        // device orders share one repository.
        if (typeof(T) == typeof(DeviceOrder))
            return (IGenericRepository<T>)Devices;

        if (!_repositories.TryGetValue(typeof(T), out var repository))
        {
            repository = new GenericRepository<T>(_context);
            _repositories[typeof(T)] = repository;
        }

        return (IGenericRepository<T>)repository;
    }

    public async Task<int> CommitAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            return await _context.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateConcurrencyException)
        {
            // Concurrency failures from SaveChangesAsync are rethrown as
            // ConcurrencyConflictException; other exceptions pass through unchanged.
            throw new ConcurrencyConflictException();
        }
    }

    public Task ExecuteInTransactionAsync(
        Func<Task> operation,
        CancellationToken cancellationToken = default)
    {
        // Adapts a no-result operation to the generic overload; the true it returns is discarded.
        return ExecuteInTransactionAsync<bool>(async () =>
        {
            await operation();
            return true;
        }, cancellationToken);
    }

    public async Task<TResult> ExecuteInTransactionAsync<TResult>(
        Func<Task<TResult>> operation,
        CancellationToken cancellationToken = default)
    {
        // When a transaction is already open on this context, the work joins it: changes are
        // saved, but the commit or rollback is left to whoever opened that transaction.
        if (_context.Database.CurrentTransaction is not null)
        {
            var nestedResult = await operation();
            await CommitAsync(cancellationToken);
            return nestedResult;
        }

        // The execution strategy may rerun the whole delegate, so the transaction is begun inside
        // it and each attempt gets a fresh one.
        var strategy = _context.Database.CreateExecutionStrategy();
        return await strategy.ExecuteAsync(async () =>
        {
            await using IDbContextTransaction transaction =
                await _context.Database.BeginTransactionAsync(cancellationToken);
            try
            {
                TResult result = await operation();
                // Pending changes are flushed into the open transaction before it is committed;
                // reversing these two calls would commit without them.
                await CommitAsync(cancellationToken);
                await transaction.CommitAsync(cancellationToken);
                return result;
            }
            catch
            {
                // CancellationToken.None keeps a cancelled caller from stopping the rollback, and
                // clearing the tracker stops the failed changes from being saved by a retry or a
                // later commit.
                await transaction.RollbackAsync(CancellationToken.None);
                _context.ChangeTracker.Clear();
                throw;
            }
        });
    }

    /// <summary>
    /// The unit owns its context, so after disposal no repository it handed out can be used.
    /// </summary>
    public void Dispose()
    {
        _context.Dispose();
        GC.SuppressFinalize(this);
    }

    public async ValueTask DisposeAsync()
    {
        await _context.DisposeAsync();
        GC.SuppressFinalize(this);
    }
}
