/*
 * Maps an authenticated route group for suppliers with a balance-sorted list, a per-supplier
 * statement and a cash payment endpoint, each gated by the supplier-management permission with
 * admins exempt.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Dralarix.Core.Enums;
using Dralarix.Core.Interfaces;
using Dralarix.Data;

namespace Dralarix.Web.Api;

/// <summary>واجهة الموردين وحساباتهم للويب.</summary>
internal static class SuppliersApi
{
    public static void Map(WebApplication app)
    {
        var group = app.MapGroup("/api/suppliers").RequireAuthorization();

        group.MapGet("/", async (IUserSession session,
            Func<IUnitOfWork> unitOfWorkFactory) =>
        {
            ApiCommon.Demand(session, u => u.CanManageSuppliers, "إدارة الموردين");
            // A fresh unit of work is created from the factory for each request and disposed when
            // the handler returns.
            await using var unitOfWork = unitOfWorkFactory();
            var suppliers = await unitOfWork.Suppliers.GetAllAsync();
            // The largest balances come first, equal balances are ordered by name, and only four
            // fields leave the server.
            return Results.Json(suppliers.OrderByDescending(s => s.CurrentBalance)
                .ThenBy(s => s.SupplierName)
                .Select(s => new { s.Id, s.SupplierName, s.Phone, s.CurrentBalance }));
        });

        group.MapGet("/{id:int}/statement", async (int id, IUserSession session, ISupplierService suppliers) =>
        {
            ApiCommon.Demand(session, u => u.CanManageSuppliers, "إدارة الموردين");
            return Results.Json(await suppliers.GetStatementAsync(id));
        });

        group.MapPost("/{id:int}/pay", async (int id, PayRequest request,
            IUserSession session, ISupplierService suppliers) =>
        {
            ApiCommon.Demand(session, u => u.CanManageSuppliers, "تسديد دفعات الموردين");
            // The payment is stored as a CashPayment transaction with no invoice number, and blank
            // or whitespace notes are replaced by a default note.
            await suppliers.AddTransactionAsync(id, SupplierTransactionType.CashPayment, request.Amount,
                invoiceNumber: null, notes: string.IsNullOrWhiteSpace(request.Notes) ? "تسديد دفعة من الحساب (ويب)" : request.Notes);
            return Results.NoContent();
        });
    }

    public record PayRequest(decimal Amount, string? Notes);
}
