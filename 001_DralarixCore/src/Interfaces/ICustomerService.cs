using Dralarix.Core.Entities;

namespace Dralarix.Core.Interfaces;

public interface ICustomerService
{
    /// <summary>بحث عن عميل برقم الهاتف.</summary>
    Task<CustomerLookup> FindByPhoneAsync(string phone, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<Customer>> GetRecentAsync(int maxCount, CancellationToken cancellationToken = default);
}
