/*
 * Serves the repair desk's authenticated JSON endpoints under /api: searching parts and services
 * to add to an order, suggesting customers, loading the lookup lists, listing and showing orders,
 * and changing an order's status. Each handler creates its own unit of work from the injected
 * factory and disposes it when the handler ends, so no database state is shared between requests.
 * Permission checks go through ApiCommon.Demand before any change, and rule failures are raised as
 * BusinessRuleException with a message for the user. Helpers turn submitted line requests into
 * order line inputs and run optional print steps while collecting their outcomes.
 */
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;
using Dralarix.Data;

namespace Dralarix.Web.Api;

internal static partial class OrdersApi
{
    /// <summary>
    /// A lost save response must not create a second invoice when the phone simply
    /// retries. The client generates this id for one logical sale; repeats return the
    /// already saved bill instead of charging the customer again.
    /// </summary>
    private static readonly TimeSpan RequestKeyLifetime = TimeSpan.FromHours(12);

    /// <summary>
    /// Maps a request id string to the invoice id, the optional order id and the time it was saved;
    /// the concurrent dictionary allows reads and writes from requests running at the same time.
    /// </summary>
    private static readonly
        System.Collections.Concurrent.ConcurrentDictionary<string, (int InvoiceId, int? OrderId, DateTime SavedAt)>
        SavedRequests = new();

    /// <summary>
    /// A semaphore with a single slot, so only one holder at a time gets past a wait on it.
    /// </summary>
    private static readonly SemaphoreSlim CreateGate = new(1, 1);

    /// <summary>
    /// The desk waits at most this long for the shop's tracking result before printing.
    /// </summary>
    private static readonly TimeSpan TrackingWait = TimeSpan.FromSeconds(10);

    private const int CustomerSuggestionCount = 8;

    /// <summary>Enough to choose from a filtered list; the desk never needs the whole catalogue.</summary>
    private const int PartResultCount = 60;

    public static void Map(WebApplication app)
    {
        // Every route in the group requires an authenticated user; finer permissions are checked
        // inside each handler.
        var group = app.MapGroup("/api").RequireAuthorization();

        group.MapGet("/inventory/parts", SearchParts);
        group.MapGet("/customers/search", SearchCustomers);
        group.MapGet("/lookups", LoadLookups);
        group.MapPost("/orders", CreateOrder);
        group.MapGet("/orders", ListOrders);
        // The int constraint means a non-numeric id does not match this route at all.
        group.MapGet("/orders/{id:int}", OrderDetails);
        group.MapPost("/orders/{id:int}/status", ChangeStatus);
    }

    private static async Task<IResult> SearchParts(int? modelId, DevicePlatform? platform, string? search,
        IUserSession session, Func<IUnitOfWork> unitOfWorkFactory, IDeviceModelService models)
    {
        // Only users who may open new orders can search parts, and the check runs before any data
        // is read.
        ApiCommon.Demand(session, u => u.CanAddOrder, "استلام جهاز جديد");
        var term = search?.Trim() ?? string.Empty;

        // An empty term matches every name; otherwise it is a case-insensitive substring match
        // under the current culture.
        bool Matches(string name) =>
            term.Length == 0 || name.Contains(term, StringComparison.CurrentCultureIgnoreCase);

        await using var unitOfWork = unitOfWorkFactory();
        var compatibility = await models.GetCompatibilityAsync();
        var inventory = await unitOfWork.Inventory.GetAllAsync();

        // Stock items are offered only when they are service entries or have a positive quantity,
        // suit the chosen platform and match the term.
        var items = inventory
            .Where(i => (i.IsService || i.Quantity > 0) && i.Platform.IsAvailableFor(platform) && Matches(i.ItemName))
            .Select(i =>
            {
                // An item with no compatibility entry or an empty list is universal; it fits only
                // when a model was chosen, it is not universal, and its list contains that model.
                // With modelId 5, a list {3, 5} fits, {3} is dropped by the next filter, and an
                // empty list stays as universal but not compatible.
                var modelIds = compatibility.GetValueOrDefault(i.Id);
                var universal = modelIds == null || modelIds.Count == 0;
                var fits = modelId is int chosen && !universal && modelIds!.Contains(chosen);
                return (Item: i, Universal: universal, Fits: fits);
            })
            .Where(x => !modelId.HasValue || x.Universal || x.Fits)
            .Select(x => new
            {
                Kind = "item",
                x.Item.Id,
                Name = x.Item.ItemName,
                x.Item.IsService,
                Price = x.Item.SellingPrice,
                x.Item.Quantity,
                Compatible = x.Fits,
                Warranty = x.Item.WarrantyPeriod
            });

        // Services are not filtered by model and are always marked incompatible with quantity 0,
        // so they never rank above a fitting part.
        var services = (await unitOfWork.Services.GetAllAsync())
            .Where(s => s.Platform.IsAvailableFor(platform) && Matches(s.ServiceName))
            .Select(s => new
            {
                Kind = "service",
                s.Id,
                Name = s.ServiceName,
                IsService = true,
                Price = s.Price,
                Quantity = 0,
                Compatible = false,
                Warranty = (string?)null
            });

        // Fitting parts come first, then non-service entries before services because false sorts
        // before true, then by name, and only the first 60 are returned; universal parts therefore
        // sit after the fitting ones.
        return Results.Json(items.Concat(services)
            .OrderByDescending(p => p.Compatible)
            .ThenBy(p => p.IsService)
            .ThenBy(p => p.Name)
            .Take(PartResultCount));
    }

    private static async Task<IResult> SearchCustomers(string? q, Func<IUnitOfWork> unitOfWorkFactory)
    {
        var term = q?.Trim() ?? string.Empty;
        // Terms shorter than two characters after trimming return an empty list rather than a
        // broad scan.
        if (term.Length < 2)
            return Results.Json(Array.Empty<object>());

        var digits = Customer.NormalizePhone(term);
        await using var unitOfWork = unitOfWorkFactory();

        // The phone clause is added only when the normalized value has at least two characters and
        // exactly as many as the term has digits; a term like "Ali 5" has one digit and searches
        // names only.
        var customers = digits.Length >= 2 && digits.Length == term.Count(char.IsDigit)
            ? await unitOfWork.Customers.FindAsync(c => c.Phone.Contains(digits) || c.Name.Contains(term))
            : await unitOfWork.Customers.FindAsync(c => c.Name.Contains(term));

        // Customers whose name starts with the term, or whose phone starts with the digits, rank
        // first, then the newest; only eight names and phones are returned.
        return Results.Json(customers
            .OrderByDescending(c => c.Name.StartsWith(term, StringComparison.CurrentCultureIgnoreCase)
                                    || (digits.Length > 0 && c.Phone.StartsWith(digits, StringComparison.Ordinal)))
            .ThenByDescending(c => c.CreatedAt)
            .Take(CustomerSuggestionCount)
            .Select(c => new { c.Name, c.Phone }));
    }

    private static async Task<IResult> LoadLookups(Func<IUnitOfWork> unitOfWorkFactory, IDeviceModelService models)
    {
        await using var unitOfWork = unitOfWorkFactory();

        var deviceTypes = await unitOfWork.DeviceTypes.GetAllAsync();
        // Device types whose names are in the retired list are hidden from the choices.
        var types = deviceTypes
            .Where(t => !DbInitializer.RetiredDeviceTypes.Contains(t.Name))
            .OrderBy(t => t.Name)
            .Select(t => new { t.Id, t.Name });

        var compatibility = await models.GetCompatibilityAsync();
        var inventory = await unitOfWork.Inventory.GetAllAsync();
        // Unlike the search endpoint, every inventory item is sent regardless of quantity, with
        // its compatible model ids so the client can filter locally; an item without entries gets
        // an empty list.
        var items = inventory
            .OrderBy(i => i.ItemName)
            .Select(i => new
            {
                Kind = "item",
                i.Id,
                Name = i.ItemName,
                i.IsService,
                Price = i.SellingPrice,
                i.Quantity,
                i.Platform,
                ModelIds = compatibility.GetValueOrDefault(i.Id) ?? Array.Empty<int>(),
                Warranty = i.WarrantyPeriod
            });

        var serviceItems = await unitOfWork.Services.GetAllAsync();
        // Services are shaped with exactly the same property names and types as items so the two
        // sequences can be concatenated.
        var services = serviceItems
            .OrderBy(s => s.ServiceName)
            .Select(s => new
            {
                Kind = "service",
                s.Id,
                Name = s.ServiceName,
                IsService = true,
                Price = s.Price,
                Quantity = 0,
                s.Platform,
                ModelIds = (IReadOnlyList<int>)Array.Empty<int>(),
                Warranty = (string?)null
            });

        // Only active users are offered, commission earners first, then by name.
        var technicians = (await unitOfWork.Users.FindAsync(u => u.IsActive))
            .OrderByDescending(u => u.HasCommission)
            .ThenBy(u => u.Name)
            .Select(u => new { u.Id, u.Name });

        var deviceModels = await models.GetAllAsync();

        return Results.Json(new
        {
            DeviceTypes = types,
            Technicians = technicians,
            Models = deviceModels.Select(m => new { m.Id, m.ModelName, m.Platform }),
            Parts = items.Concat(services),
            Statuses = Enum.GetValues<DeviceStatus>().Select(s => new { Value = s, Label = EnumLabels.ToLabel(s) }),
            PaymentMethods = Enum.GetValues<PaymentMethod>().Select(m => new { Value = m, Label = EnumLabels.ToLabel(m) })
        });
    }

    private static async Task<IResult> ListOrders(string? search, DeviceStatus? status, Func<IUnitOfWork> unitOfWorkFactory)
    {
        await using var unitOfWork = unitOfWorkFactory();
        // The filter passes search text and status through unchanged; null values are left for the
        // repository to interpret.
        var found = await unitOfWork.Devices.SearchAsync(new DeviceFilter { Search = search, Status = status });

        // At most 300 results are returned, in the order the search produced them.
        return Results.Json(found.Take(300).Select(d => new
        {
            d.Id,
            d.InvoiceId,
            d.CustomerName,
            d.CustomerPhone,
            d.DeviceName,
            DeviceType = d.DeviceType?.Name,
            d.Problem,
            d.LockDisplay,
            d.EffectiveLockType,
            d.TechnicianName,
            d.WarrantySummary,
            d.ImageCount,
            d.OrderTag,
            d.Status,
            StatusLabel = EnumLabels.ToLabel(d.Status),
            d.Total,
            d.Paid,
            d.Remaining,
            d.ReceivedAt
        }));
    }

    private static async Task<IResult> OrderDetails(int id, Func<IUnitOfWork> unitOfWorkFactory,
        ISettingsService settings, ICloudTrackingService tracking)
    {
        await using var unitOfWork = unitOfWorkFactory();
        var order = await unitOfWork.Devices.GetWithDetailsAsync(id);
        // A missing order returns 404 with a message instead of an empty body.
        if (order == null)
            return Results.NotFound(new { Error = "أمر الصيانة غير موجود" });

        var shop = await settings.GetAsync(false);

        return Results.Json(new
        {
            Shop = new { shop.CompanyName, shop.Phone1, shop.Phone2, shop.Address, shop.ReceiptHeader, shop.ReceiptFooter },
            Order = new
            {
                order.Id,
                order.InvoiceId,
                order.Barcode,
                order.CustomerName,
                order.CustomerPhone,
                order.DeviceName,
                DeviceType = order.DeviceType?.Name,
                order.Problem,
                order.Accessories,
                order.Notes,
                order.TechnicalNotes,
                order.LockLabel,
                order.LockDisplay,
                order.EffectiveLockType,
                order.TechnicianName,
                order.TechnicianId,
                order.DeviceTypeId,
                order.OrderTag,
                order.IsWarrantyClaim,
                order.WarrantyOfDeviceId,
                order.DeliveredAt,
                Warranty = WarrantyCheck.For(order, DateTime.Today),
                order.WarrantySummary,
                order.WarrantyDays,
                order.Status,
                StatusLabel = EnumLabels.ToLabel(order.Status),
                order.LaborCost,
                order.PartsCost,
                order.Discount,
                order.Total,
                order.Paid,
                order.Remaining,
                order.ReceivedAt,
                order.CreatedBy,
                TrackingUrl = string.IsNullOrWhiteSpace(order.TrackingId) ? null : tracking.GetTrackingUrl(order.TrackingId),
                Lines = order.Lines.Select(l => new
                {
                    l.Description,
                    l.Quantity,
                    l.UnitPrice,
                    l.LineTotal,
                    l.WarrantyText,
                    l.IsExternal,
                    FromStock = l.ItemId.HasValue
                })
            }
        });
    }

    private static async Task<IResult> ChangeStatus(int id, StatusRequest request, IUserSession session,
        IOrderService orders, Func<IUnitOfWork> unitOfWorkFactory, IWhatsAppService whatsApp)
    {
        ApiCommon.Demand(session, u => u.CanChangeStatus, "تغيير حالة الجهاز");
        // Delivery is refused here whatever the user's permissions, so payment collection cannot
        // be skipped through this endpoint.
        if (request.Status == DeviceStatus.Delivered)
            throw new BusinessRuleException("التسليم واستلام الحساب يتم من شاشة المركز");

        await using var unitOfWork = unitOfWorkFactory();
        var order = await unitOfWork.Devices.GetByIdAsync(id)
                    ?? throw new BusinessRuleException("أمر الصيانة غير موجود");
        var user = ApiCommon.User(session);

        var additionalFault = request.AdditionalFault?.Trim();
        if (!string.IsNullOrEmpty(additionalFault))
        {
            // Reporting an additional fault always overrides the requested status with
            // AwaitingApproval and appends the fault after the existing notes, one per line; empty
            // note text is dropped so no blank first line appears.
            request = request with
            {
                Status = DeviceStatus.AwaitingApproval,
                TechnicalNotes = string.Join("\n", new[]
                {
                    ((string.IsNullOrWhiteSpace(request.TechnicalNotes) ? order.TechnicalNotes : request.TechnicalNotes) ?? string.Empty).Trim(),
                    "عطل إضافي: " + additionalFault
                }.Where(t => t.Length > 0))
            };
        }

        // Cancelling counts only as a transition into Cancelled; sending Cancelled again for an
        // already cancelled order does not restock or refund.
        var cancelling = request.Status == DeviceStatus.Cancelled && order.Status != DeviceStatus.Cancelled;

        // Changing the total needs edit permission unless the order is being cancelled; with a
        // stored total of 500, a FinalTotal of 450 triggers the check while 500 or no value does
        // not.
        if (request.FinalTotal is decimal finalTotal && finalTotal != order.Total && !cancelling)
            ApiCommon.Demand(session, u => u.CanEditOrder, "تعديل تكلفة الجهاز");

        // A refund is made only when cancelling, when it was asked for and when something was
        // paid, and it requires delivery permission.
        var refund = cancelling && request.RefundCustomer && order.Paid > 0;
        if (refund)
            ApiCommon.Demand(session, u => u.CanDeliverOrder, "إرجاع المبلغ للعميل");

        var restock = cancelling && request.RestockParts;

        // Blank notes keep the stored notes and a missing total keeps the stored total; the
        // technician stays as stored or, if none, becomes the current user when that user earns
        // commission, otherwise null. When an additional fault was given, the notes already hold
        // the combined text.
        var updated = await orders.UpdateStatusAsync(new StatusUpdateRequest
        {
            DeviceId = id,
            NewStatus = request.Status,
            TechnicalNotes = string.IsNullOrWhiteSpace(request.TechnicalNotes)
                ? order.TechnicalNotes
                : request.TechnicalNotes.Trim(),
            FinalTotal = request.FinalTotal ?? order.Total,
            RestockParts = restock,
            RefundCustomer = refund,
            ExternalParts = cancelling ? request.ExternalParts : null,
            TechnicianId = order.TechnicianId ?? (user.HasCommission ? user.Id : null),
            WarrantyDays = order.WarrantyDays
        }, user.UserName);

        var quoteSent = false;
        // The quote goes out only when the saved result is AwaitingApproval, not the requested one,
        // and only if the user may send messages.
        if (updated.Status == DeviceStatus.AwaitingApproval && user.Has(u => u.CanSendWhatsApp))
        {
            // A separate unit of work reloads the order with details for the message, falling back
            // to the updated order if the reload returns nothing.
            await using var details = unitOfWorkFactory();
            var detailed = await details.Devices.GetWithDetailsAsync(id) ?? updated;
            // The send tasks are discarded, so the response does not wait for the message and
            // QuoteSent only means sending was started.
            if (string.IsNullOrEmpty(additionalFault))
                _ = whatsApp.SendTemplateAsync(WhatsAppTemplate.ApprovalRequest, detailed);
            else
                _ = whatsApp.SendAsync(detailed.CustomerPhone,
                    whatsApp.BuildMessage(WhatsAppTemplate.AdditionalFault, detailed)
                        .Replace("{AdditionalFault}", additionalFault));
            quoteSent = true;
        }

        return Results.Json(new
        {
            updated.Id,
            updated.Status,
            StatusLabel = EnumLabels.ToLabel(updated.Status),
            updated.Total,
            QuoteSent = quoteSent
        });
    }

    /// <summary>
    /// All lookups share one unit of work, and the first invalid line throws, so no partial list is
    /// ever returned.
    /// </summary>
    private static async Task<IReadOnlyList<OrderLineInput>> ResolveLinesAsync(IReadOnlyList<LineRequest> lines,
        Func<IUnitOfWork> unitOfWorkFactory)
    {
        await using var unitOfWork = unitOfWorkFactory();
        var result = new List<OrderLineInput>();

        foreach (var line in lines)
        {
            // Quantity must be at least one and price non-negative for every kind before the kind
            // is even examined.
            if (line.Quantity < 1 || line.UnitPrice < 0)
                throw new BusinessRuleException("راجع الكميات والأسعار في بنود الجهاز");

            switch (line.Kind)
            {
                case "item":
                    // Stock lines keep the item id and use the client's unit price, while the cost
                    // comes from the item's purchase price.
                    var item = await unitOfWork.Inventory.GetByIdAsync(line.Id.GetValueOrDefault())
                               ?? throw new BusinessRuleException("إحدى القطع لم تعد موجودة في المخزن");
                    result.Add(new OrderLineInput(item.Id, item.ItemName, item.IsService, line.Quantity,
                        line.UnitPrice, item.PurchasePrice, NullIfEmpty(line.Warranty)));
                    break;

                case "service":
                    // Service lines carry no stock id and are always flagged as services, taking
                    // their cost from the service record.
                    var service = await unitOfWork.Services.GetByIdAsync(line.Id.GetValueOrDefault())
                                  ?? throw new BusinessRuleException("إحدى الخدمات لم تعد موجودة");
                    result.Add(new OrderLineInput(null, service.ServiceName, true, line.Quantity,
                        line.UnitPrice, service.Cost, NullIfEmpty(line.Warranty)));
                    break;

                default:
                    // Any kind other than item or service is treated as an external part and needs
                    // a name and a non-negative cost supplied by the client.
                    if (string.IsNullOrWhiteSpace(line.Name) || line.UnitCost < 0)
                        throw new BusinessRuleException("أكمل اسم القطعة الخارجية وتكلفتها");
                    result.Add(new OrderLineInput(null, line.Name.Trim(), false, line.Quantity,
                        line.UnitPrice, line.UnitCost, NullIfEmpty(line.Warranty)));
                    break;
            }
        }

        return result;
    }

    /// <summary>
    /// When disabled nothing is recorded; on success the label is added only after printing
    /// finishes, a BusinessRuleException adds its message to the errors, and any other exception
    /// propagates to the caller.
    /// </summary>
    private static async Task TryPrintAsync(bool enabled, Func<Task> print, string label,
        List<string> printed, List<string> errors)
    {
        if (!enabled)
            return;

        try
        {
            await print();
            printed.Add(label);
        }
        catch (BusinessRuleException ex)
        {
            errors.Add(ex.Message);
        }
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null; anything else is trimmed.
    /// </summary>
    private static string? NullIfEmpty(string? text) =>
        string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>
    /// Kind chooses how a line is resolved; Id is used for item and service lines, while Name and
    /// UnitCost matter only for external lines.
    /// </summary>
    public record LineRequest(string Kind, int? Id, string? Name, int Quantity, decimal UnitPrice, decimal UnitCost,
        string? Warranty);

    /// <summary>Body for opening (and saving) an order.</summary>
    public record CreateOrderRequest(
        string CustomerName,
        string? CustomerPhone,
        int? DeviceTypeId,
        string? DeviceName,
        string Problem,
        string? Accessories,
        string? Notes,
        DeviceLockType LockType,
        string? LockValue,
        decimal LaborCost,
        decimal Discount,
        decimal Deposit,
        PaymentMethod PaymentMethod,
        IReadOnlyList<LineRequest> Lines,
        int? TechnicianId = null,
        string? RequestId = null,
        bool IsDiagnosisOnly = false,
        int? WarrantyOfDeviceId = null);

    /// <summary>
    /// Only Status is required; the flags default to false and the other fields to null, which
    /// leaves the stored values in place.
    /// </summary>
    public record StatusRequest(DeviceStatus Status, string? TechnicalNotes,
        decimal? FinalTotal = null, bool RestockParts = false, bool RefundCustomer = false,
        ExternalPartsDisposition? ExternalParts = null, string? AdditionalFault = null);
}
