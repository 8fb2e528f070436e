/*
 * Serves the inventory list and item saving under an /api group that needs an authenticated user.
 * The list endpoint checks the view permission, loads all suppliers and items through one unit of
 * work, filters and sorts the items in memory, and adds each supplier's name. The save endpoint
 * checks the edit permission, maps the request onto an InventoryItem and passes it to
 * IInventoryService along with the acting user's name.
 */
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Interfaces;

namespace Dralarix.Web.Api;

internal static class InventoryApi
{
    public record SaveItemRequest(
        int Id,
        string? ItemName,
        string? ItemCode,
        ItemType ItemType,
        DevicePlatform Platform,
        decimal PurchasePrice,
        decimal SellingPrice,
        int Quantity,
        int MinQuantity,
        int? SupplierId,
        string? Notes,
        string? WarrantyPeriod,
        decimal? PaidToSupplier);

    public static void Map(WebApplication app)
    {
        // Group authorization only needs a signed-in user; each handler then calls
        // ApiCommon.Demand for its own specific permission.
        var group = app.MapGroup("/api").RequireAuthorization();

        group.MapGet("/inventory", async (string? search, IUserSession session, Func<IUnitOfWork> unitOfWorkFactory) =>
        {
            ApiCommon.Demand(session, u => u.CanViewInventory, "عرض المخزن");
            // The unit of work is disposed when the handler returns.
            await using var unitOfWork = unitOfWorkFactory();
            // Suppliers are keyed by Id; a duplicate Id would make ToDictionary throw.
            var suppliers = (await unitOfWork.Suppliers.GetAllAsync()).ToDictionary(s => s.Id, s => s.SupplierName);
            // A null or blank search becomes an empty term, which matches every item; " ab " is
            // searched as "ab".
            var term = search?.Trim() ?? string.Empty;
            // The filter runs over every loaded item; a null ItemCode counts as a miss, so such an
            // item matches only by name.
            var items = (await unitOfWork.Inventory.GetAllAsync())
                .Where(i => term.Length == 0
                            || i.ItemName.Contains(term, StringComparison.OrdinalIgnoreCase)
                            || (i.ItemCode?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false))
                .OrderBy(i => i.ItemName);
            return Results.Json(new
            {
                items = items.Select(i => new
                {
                    i.Id,
                    i.ItemName,
                    i.ItemCode,
                    i.ItemType,
                    i.Platform,
                    i.PurchasePrice,
                    i.SellingPrice,
                    i.Quantity,
                    i.MinQuantity,
                    i.IsLowStock,
                    i.SupplierId,
                    i.Notes,
                    i.WarrantyPeriod,
                    SupplierName = i.SupplierId is { } sid ? suppliers.GetValueOrDefault(sid) : null,
                }),
                suppliers = suppliers.Select(s => new { s.Key, Name = s.Value }).OrderBy(s => s.Name),
            });
        });

        group.MapPost("/inventory", async (SaveItemRequest request, IUserSession session, IInventoryService inventory) =>
        {
            ApiCommon.Demand(session, u => u.CanEditInventory, "إضافة وتعديل الأصناف");
            var item = new InventoryItem
            {
                Id = request.Id,
                ItemName = request.ItemName ?? string.Empty,
                ItemCode = request.ItemCode,
                ItemType = request.ItemType,
                Platform = request.Platform,
                PurchasePrice = request.PurchasePrice,
                SellingPrice = request.SellingPrice,
                Quantity = request.Quantity,
                MinQuantity = request.MinQuantity,
                SupplierId = request.SupplierId is > 0 ? request.SupplierId : null,
                Notes = request.Notes,
                WarrantyPeriod = request.WarrantyPeriod,
            };
            var saved = await inventory.SaveItemAsync(
                item,
                ApiCommon.User(session).UserName,
                paidToSupplier: request.Id == 0 ? request.PaidToSupplier : null);
            // The response carries the Id of the item that the service returned.
            return Results.Json(new { id = saved.Id });
        });
    }
}
