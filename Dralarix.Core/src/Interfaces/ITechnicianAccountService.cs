/*
 * Declares technician accounts: listing per-technician summaries, producing one technician's
 * statement for a from–to date range, and recording a payment with notes and the acting user.
 */
using Dralarix.Core.Models;

namespace Dralarix.Core.Interfaces;

/// <summary>حسابات منفصلة لكل فني: الكشف والمدفوع إليه.</summary>
public interface ITechnicianAccountService
{
    Task<IReadOnlyList<TechnicianSummary>> GetTechniciansAsync(CancellationToken cancellationToken = default);
    Task<TechnicianStatement> GetStatementAsync(int technicianId, DateTime from, DateTime to, CancellationToken cancellationToken = default);

    /// <summary>صرف دفعة للفني.</summary>
    Task PayAsync(int technicianId, decimal amount, string notes, string userName, CancellationToken cancellationToken = default);
}
