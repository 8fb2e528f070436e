/*
 * Builds a financial report for the given from–to date range.
 */
using Dralarix.Core.Models;

namespace Dralarix.Core.Interfaces;

public interface IReportService
{
    Task<FinancialReport> GetFinancialReportAsync(DateTime from, DateTime to, CancellationToken cancellationToken = default);
}
