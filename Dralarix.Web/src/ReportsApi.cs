/*
 * Exposes one authenticated GET endpoint that returns the financial report for a date range,
 * allowed for admins or users with the financials permission.
 */
using Dralarix.Core.Interfaces;

namespace Dralarix.Web.Api;

/// <summary>واجهة التقارير المالية للويب (وفق الصلاحيات كالسطح المكتبي).</summary>
internal static class ReportsApi
{
    public static void Map(WebApplication app)
    {
        // التقرير المالي: المدير أو من يملك «التقارير المالية»
        app.MapGet("/api/reports/financial", async (string? from, string? to,
            IUserSession session, IReportService reports) =>
        {
            ApiCommon.Demand(session, u => u.CanViewFinancials, "التقارير المالية");
            // With no query values the range runs from the first day of the current month to
            // today, and either end can be given alone.
            var now = DateTime.Today;
            var report = await reports.GetFinancialReportAsync(
                ApiCommon.ParseDate(from, new DateTime(now.Year, now.Month, 1)),
                ApiCommon.ParseDate(to, now));
            // Copies selected report fields into an anonymous object, so only these are
            // serialized.
            return Results.Json(new
            {
                report.From, report.To, report.DeliveredCount,
                report.Revenue, report.Cogs, report.ShopExpenses, report.WasteLoss,
                report.Expenses, report.Commissions, report.SupplierPayables,
                report.NetProfit, report.CashReceived, report.NetworkReceived,
                report.Trend,
                report.Invoices
            });
        }).RequireAuthorization();
    }
}
