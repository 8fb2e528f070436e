/*
 * Maps authenticated technician account endpoints for listing, dated statements and payments, all
 * gated by the financials permission rather than a technician-specific one.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Dralarix.Core.Interfaces;

namespace Dralarix.Web.Api;

/// <summary>واجهة حسابات الفنيين للويب (الصفحة + الطباعة + التسديد).</summary>
internal static class TechniciansApi
{
    public static void Map(WebApplication app)
    {
        var group = app.MapGroup("/api/technicians").RequireAuthorization();

        group.MapGet("/", async (IUserSession session, ITechnicianAccountService accounts) =>
        {
            ApiCommon.Demand(session, u => u.CanViewFinancials, "حسابات الفنيين");
            return Results.Json(await accounts.GetTechniciansAsync());
        });

        group.MapGet("/{id:int}/statement", async (int id, string? from, string? to,
            IUserSession session, ITechnicianAccountService accounts) =>
        {
            ApiCommon.Demand(session, u => u.CanViewFinancials, "حسابات الفنيين");
            // The defaults match the financial report, running from the start of the current month
            // through today when from or to is missing.
            var now = DateTime.Today;
            return Results.Json(await accounts.GetStatementAsync(id,
                ApiCommon.ParseDate(from, new DateTime(now.Year, now.Month, 1)),
                ApiCommon.ParseDate(to, now)));
        });

        // Reuses the supplier payment body shape, but here the notes are passed through unchanged,
        // even when null or blank.
        group.MapPost("/{id:int}/pay", async (int id, SuppliersApi.PayRequest request,
            IUserSession session, ITechnicianAccountService accounts) =>
        {
            ApiCommon.Demand(session, u => u.CanViewFinancials, "حسابات الفنيين");
            // The current user's name is passed along with the payment, and this call throws if no
            // user is in the session.
            await accounts.PayAsync(id, request.Amount, request.Notes, ApiCommon.User(session).UserName);
            return Results.NoContent();
        });
    }
}
