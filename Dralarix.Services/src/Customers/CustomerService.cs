/*
 * Looks up, lists and registers customers keyed by a normalized phone number. Each public method
 * builds its own unit of work from the injected factory and disposes it when done.
 * GetOrCreateAsync instead works inside a unit of work supplied by its caller, so the customer
 * joins that caller's save. Phone input always passes through Customer.NormalizePhone before
 * comparing, so lookups and creation match on the same form.
 */
using Dralarix.Core.Entities;
using Dralarix.Core.Interfaces;

namespace Dralarix.Services.Customers;

/// <summary>
/// الزبائن يُعرَفون برقم الهاتف؛ والبحث يُرجع الزبون مع عدد أجهزته.
/// </summary>
public class CustomerService : ICustomerService
{
    private readonly Func<IUnitOfWork> _unitOfWorkFactory;

    public CustomerService(Func<IUnitOfWork> unitOfWorkFactory)
    {
        _unitOfWorkFactory = unitOfWorkFactory;
    }

    public async Task<CustomerLookup?> FindByPhoneAsync(
        string phone, CancellationToken cancellationToken = default)
    {
        // An input that normalizes to nothing returns null before any unit of work is opened.
        string normalized = Customer.NormalizePhone(phone);
        if (normalized.Length == 0)
            return null;

        await using var unitOfWork = _unitOfWorkFactory();

        var customers = await unitOfWork.Customers.FindAsync(c => c.Phone == normalized, cancellationToken);
        var customer = customers.FirstOrDefault();
        if (customer is null)
            return null;

        int deviceCount = await unitOfWork.Devices.CountAsync(d => d.CustomerId == customer.Id, cancellationToken);
        return new CustomerLookup(customer, deviceCount);
    }

    public async Task<IReadOnlyList<Customer>> GetRecentAsync(
        int maxCount, CancellationToken cancellationToken = default)
    {
        await using var unitOfWork = _unitOfWorkFactory();

        // All customers are loaded and then sorted in memory, and the highest Id counts as most
        // recent: Ids 1, 5 and 3 with maxCount 2 yield 5, then 3.
        var customers = await unitOfWork.Customers.GetAllAsync(cancellationToken);
        return customers
            .OrderByDescending(c => c.Id)
            .Take(maxCount)
            .ToList();
    }

    /// <summary>
    /// الزبون الموجود برقم الهاتف يبقى شخصاً واحداً مدى الحياة، والاستلامات
    /// المقبلة تمضي به. يُجدَّد الاسم إذا تغيّر؛ ولا يُرجَع زبون برقم فارغ
    /// (زبون بلا هاتف غير قابل للتعرّف عليه عند عودته).
    /// </summary>
    internal static async Task<Customer?> GetOrCreateAsync(
        IUnitOfWork unitOfWork, string name, string phone, CancellationToken cancellationToken)
    {
        string normalized = Customer.NormalizePhone(phone);
        string cleanName = name?.Trim() ?? string.Empty;
        if (normalized.Length == 0)
            return null;

        var existing = await unitOfWork.Customers.FindTrackedAsync(c => c.Phone == normalized, cancellationToken);
        var customer = existing.FirstOrDefault();
        if (customer is null)
        {
            customer = new Customer { Name = cleanName, Phone = normalized };
            await unitOfWork.Customers.AddAsync(customer, cancellationToken);
        }
        else if (cleanName.Length > 0 && customer.Name != cleanName)
        {
            customer.Name = cleanName;
        }

        return customer;
    }
}
