/*
 * Looks up a customer by phone, pairing the match with its order count, and lists recent customers
 * up to a given maximum.
 */
using Dralarix.Core.Entities;

namespace Dralarix.Core.Interfaces;

public record CustomerLookup(Customer Customer, int OrdersCount);

public interface ICustomerService
{
    /// <summary>بحث عن عميل برقم الهاتف.</summary>
    Task<CustomerLookup?> FindByPhoneAsync(string phone, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<Customer>> GetRecentAsync(int maxCount, CancellationToken cancellationToken = default);
}
