/*
 * Declares shift operations: reading the open shift as a snapshot, adding or deleting expenses,
 * closing the shift with notes into a ShiftClosing, and listing past closings limited by take.
 */
using Dralarix.Core.Entities;
using Dralarix.Core.Models;

namespace Dralarix.Core.Interfaces;

public interface IShiftService
{
    Task<ShiftSnapshot> GetOpenShiftAsync(CancellationToken cancellationToken = default);
    Task AddExpenseAsync(decimal amount, string description, string userName, CancellationToken cancellationToken = default);
    Task DeleteExpenseAsync(int expenseId, CancellationToken cancellationToken = default);
    Task<ShiftClosing> CloseShiftAsync(string userName, string notes, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ShiftClosing>> GetHistoryAsync(int take, CancellationToken cancellationToken = default);
}
