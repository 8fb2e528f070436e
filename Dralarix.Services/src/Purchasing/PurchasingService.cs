/*
 * Manages purchase orders against stock and supplier balances, opening a fresh unit of work in
 * every public method and disposing it when the method ends. ReceiveOrderAsync is the only path
 * that closes an order: it adds the received quantities to stock, removes order lines that did not
 * arrive, posts the supplier invoice and payment, and marks the order Closed.
 * DraftForLowStockAsync adds low spare parts to per-supplier Draft orders. SetStatusAsync and
 * UpdateLineQuantityAsync edit orders but refuse Closed ones, and DeleteDraftAsync removes only
 * Drafts.
 */
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;

namespace Dralarix.Services.Purchasing;

/// <summary>
/// استلام طلبات الشراء والطلب الآلي.
/// </summary>
public class PurchasingService : IPurchasingService
{
    /// <summary>
    /// A new unit of work is created for each call, so tracked entities never carry over from one
    /// method call to the next.
    /// </summary>
    private readonly Func<IUnitOfWork> _unitOfWorkFactory;
    private readonly IUserSession _session;

    public PurchasingService(Func<IUnitOfWork> unitOfWorkFactory, IUserSession session)
    {
        _unitOfWorkFactory = unitOfWorkFactory;
        _session = session;
    }

    /// <summary>
    /// يسجل ما استلمه المحاسب فعلاً: يزيد المخزون بالكميات المستلمة فقط،
    /// يعدّل البنود المفتوحة، ويسجل فاتورة المورد/الدفعة النقدية إن وُجدت.
    /// </summary>
    public async Task ReceiveOrderAsync(
        ReceiveOrderRequest request, string userName,
        CancellationToken cancellationToken = default)
    {
        // The permission check runs before any input validation or database access.
        _session.Demand(u => u.CanEditInventory, "استلام طلبات الشراء");

        // Lines with zero quantity count as not arrived, and their order lines are deleted further
        // down.
        var received = request.Lines.Where(l => l.Quantity > 0).ToList();
        // All request lines are checked, including the zero-quantity lines that were just filtered
        // out.
        if (request.Lines.Any(l => l.Quantity < 0 || l.UnitCost < 0))
            throw new BusinessRuleException("الكميات والأسعار لا يمكن أن تكون سالبة");
        if (received.Count == 0)
            throw new BusinessRuleException("حدد كمية قطعة واحدة على الأقل وصلت فعلياً");
        if (request.InvoiceTotal < 0)
            throw new BusinessRuleException("إجمالي الفاتورة لا يمكن أن يكون سالباً");
        // The amount paid now must be within the invoice total; for example, a total of 500 with
        // 600 paid is rejected, and a total of 0 allows only 0 paid.
        if (request.PaidNow < 0 || request.PaidNow > request.InvoiceTotal)
            throw new BusinessRuleException("المبلغ المدفوع يجب أن يكون بين صفر وإجمالي الفاتورة");

        await using var unitOfWork = _unitOfWorkFactory();
        // The stock, order line, supplier and status changes are all made inside one
        // ExecuteInTransactionAsync call.
        await unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            var order = await unitOfWork.PurchaseOrders.GetByIdAsync(request.PurchaseOrderId, cancellationToken)
                ?? throw new BusinessRuleException("طلب الشراء لم يعد موجوداً");
            // The order is read again inside the transaction, so receiving it a second time is
            // rejected.
            if (order.Status == PurchaseOrderStatus.Closed)
                throw new BusinessRuleException("هذا الطلب مستلم ومغلق مسبقاً");

            // بنود الطلب متتبعة ليعكس الحفظ حذف الأسطر غير المستلمة.
            var orderLines = await unitOfWork.PurchaseOrderLines.FindTrackedAsync(
                l => l.PurchaseOrderId == order.Id, cancellationToken);
            // Order lines are keyed by their Id, so each request line can find its order line
            // through LineId.
            var lines = orderLines.ToDictionary(l => l.Id);

            // Only lines with a positive quantity reach here; each adds stock, records a PurchaseIn
            // movement and overwrites the item's purchase price with this line's unit cost, so the
            // last received line for an item sets its price.
            foreach (var line in received)
            {
                // The stock item comes from the request line's ItemId, not from the order line.
                var item = await unitOfWork.Inventory.GetByIdAsync(line.ItemId, cancellationToken)
                    ?? throw new BusinessRuleException("أحد أصناف الطلب لم يعد موجوداً في المخزن");
                item.Quantity += line.Quantity;
                item.PurchasePrice = line.UnitCost;
                await unitOfWork.StockMovements.AddAsync(new StockMovement
                {
                    ItemId = item.Id,
                    MovementType = MovementType.PurchaseIn,
                    Quantity = line.Quantity,
                    CreatedBy = userName,
                    Notes = $"استلام طلب شراء رقم {order.Id}"
                }, cancellationToken);

                // A request line whose LineId is not on this order still adds stock but changes no
                // order line; a matched line is overwritten with the quantity and cost that
                // actually arrived.
                if (lines.TryGetValue(line.LineId, out var orderLine))
                {
                    orderLine.Quantity = line.Quantity;
                    orderLine.UnitCost = line.UnitCost;
                }
            }

            // الأصناف غير المستلمة لا تدخل المخزن ولا الفاتورة.
            foreach (var missing in lines.Values.Where(l => received.All(r => r.LineId != l.Id)))
                unitOfWork.PurchaseOrderLines.Remove(missing);

            // No supplier transaction is written when the order has no supplier or the invoice
            // total is 0; PaidNow is then 0 as well, because of the range check above.
            if (order.SupplierId is { } supplierId && request.InvoiceTotal > 0)
            {
                var supplier = await unitOfWork.Suppliers.GetByIdAsync(supplierId, cancellationToken)
                    ?? throw new BusinessRuleException("مورد الطلب لم يعد موجوداً");
                // Without an invoice number, the order number becomes the reference shared by the
                // invoice and the payment.
                var reference = string.IsNullOrWhiteSpace(request.InvoiceNumber)
                    ? $"طلب شراء {order.Id}" : request.InvoiceNumber.Trim();
                await AddSupplierTransactionAsync(unitOfWork, supplier, SupplierTransactionType.PurchaseInvoice,
                    request.InvoiceTotal, reference, $"استلام طلب الشراء رقم {order.Id}", cancellationToken);
                if (request.PaidNow > 0)
                {
                    await AddSupplierTransactionAsync(unitOfWork, supplier, SupplierTransactionType.CashPayment,
                        request.PaidNow, reference, "دفعة نقدية عند الاستلام", cancellationToken);
                }
            }

            order.Status = PurchaseOrderStatus.Closed;
            // The timestamp uses local time.
            var note = $"استُلم في {DateTime.Now:yyyy/MM/dd HH:mm} بواسطة {userName}";
            // Blank parts are dropped before joining; for example, with no earlier notes and empty
            // request notes, only the receipt note remains.
            order.Notes = string.Join(" • ", new[] { order.Notes, note, request.Notes }
                .Where(s => !string.IsNullOrWhiteSpace(s)));
        }, cancellationToken);
    }

    /// <summary>
    /// Records a supplier transaction and moves the tracked supplier's CurrentBalance by the
    /// transaction's BalanceEffect, which sets the sign for each transaction type.
    /// </summary>
    private static async Task AddSupplierTransactionAsync(
        IUnitOfWork unitOfWork, Supplier supplier, SupplierTransactionType type,
        decimal amount, string reference, string? notes, CancellationToken cancellationToken)
    {
        var transaction = new SupplierTransaction
        {
            SupplierId = supplier.Id,
            TransactionType = type,
            Amount = amount,
            TransactionDate = DateTime.Now,
            InvoiceNumber = reference,
            Notes = notes
        };
        await unitOfWork.SupplierTransactions.AddAsync(transaction, cancellationToken);
        supplier.CurrentBalance += transaction.BalanceEffect;
    }

    /// <summary>
    /// يطابق الأصناف الحرجة بمسودات الطلب المفتوحة ويُنشئ المسودات الناقصة
    /// حسب مورد كل صنف، ثم يرجع التنبيهات بعد ربطها بمسودة كل صنف.
    /// </summary>
    public async Task<IReadOnlyList<LowStockAlert>> DraftForLowStockAsync(
        string userName, CancellationToken cancellationToken = default)
    {
        // The low-stock search runs before the transaction, and no transaction is opened when it
        // finds nothing.
        await using var unitOfWork = _unitOfWorkFactory();
        // An item is low when its quantity is at or below its minimum; Quantity 3 with MinQuantity
        // 3 is included.
        var lowItems = await unitOfWork.Inventory.FindAsync(
            i => i.ItemType == ItemType.SparePart && i.Quantity <= i.MinQuantity, cancellationToken);
        if (lowItems.Count == 0) return Array.Empty<LowStockAlert>();

        return await unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            var openOrders = await unitOfWork.PurchaseOrders.FindTrackedAsync(
                p => p.Status != PurchaseOrderStatus.Closed, cancellationToken);
            // The ids of every non-Closed order, used to find the items already on order.
            var openIds = openOrders.Select(p => p.Id).ToList();
            // Any item already on an open order, whether Draft or another non-Closed status, is
            // skipped so it is not ordered twice.
            var onOrder = (await unitOfWork.PurchaseOrderLines.FindAsync(
                l => openIds.Contains(l.PurchaseOrderId), cancellationToken))
                .Select(l => l.ItemId).ToHashSet();

            // Only Draft orders receive new lines; Sent and other open orders just block their
            // items.
            var drafts = openOrders.Where(p => p.Status == PurchaseOrderStatus.Draft).ToList();
            var result = new List<(InventoryItem Item, PurchaseOrder Draft)>();

            foreach (var item in lowItems.Where(i => !onOrder.Contains(i.Id)))
            {
                // The first Draft for the same SupplierId is reused; items without a supplier
                // share one Draft whose SupplierId is also null.
                var draft = drafts.FirstOrDefault(p => p.SupplierId == item.SupplierId);
                if (draft is null)
                {
                    draft = new PurchaseOrder
                    {
                        SupplierId = item.SupplierId,
                        CreatedBy = userName,
                        Notes = "مسودة آلية: أصناف بلغت حد الطلب"
                    };
                    await unitOfWork.PurchaseOrders.AddAsync(draft, cancellationToken);
                    // The new draft is added to the list so later items from the same supplier
                    // join it instead of creating another draft.
                    drafts.Add(draft);
                }
                // SuggestQuantity returns max(1, 2 × MinQuantity − Quantity); for example,
                // MinQuantity 5 and Quantity 2 give 8, and MinQuantity 0 with Quantity 0 gives 1.
                // The unit cost is the item's last purchase price.
                draft.Lines.Add(new PurchaseOrderLine
                {
                    ItemId = item.Id,
                    Quantity = SuggestQuantity(item),
                    UnitCost = item.PurchasePrice
                });
                result.Add((item, draft));
            }

            // The commit comes before the alerts are built because each alert reads its draft's
            // Id.
            await unitOfWork.CommitAsync(cancellationToken);
            return result.Select(a => new LowStockAlert(
                a.Item.ItemName, a.Item.Quantity, a.Item.MinQuantity, a.Draft.Id)).ToList();
        }, cancellationToken);
    }

    /// <summary>
    /// الطلبات مع بنودها وأسماء الأصناف والمورد جاهزة للعرض مباشرة:
    /// كل الاستعلامات في UnitOfWork واحدة ثم الربط في الذاكرة.
    /// </summary>
    public async Task<IReadOnlyList<PurchaseOrder>> GetOrdersAsync(
        CancellationToken cancellationToken = default)
    {
        // Loads every order, line, item and supplier in full, then links them in memory rather
        // than querying each order separately.
        await using var unitOfWork = _unitOfWorkFactory();
        var orders = await unitOfWork.PurchaseOrders.GetAllAsync(cancellationToken);
        var lines = await unitOfWork.PurchaseOrderLines.GetAllAsync(cancellationToken);
        var items = (await unitOfWork.Inventory.GetAllAsync(cancellationToken))
            .ToDictionary(i => i.Id);
        var suppliers = (await unitOfWork.Suppliers.GetAllAsync(cancellationToken))
            .ToDictionary(s => s.Id);

        // A line whose item no longer exists gets a null Item.
        foreach (var line in lines)
            line.Item = items.GetValueOrDefault(line.ItemId);
        foreach (var order in orders)
        {
            order.Supplier = order.SupplierId.HasValue
                ? suppliers.GetValueOrDefault(order.SupplierId.Value) : null;
            // Each order's Lines collection is replaced by the lines loaded above.
            order.Lines = lines.Where(l => l.PurchaseOrderId == order.Id).ToList();
        }
        // Higher Ids come first.
        return orders.OrderByDescending(o => o.Id).ToList();
    }

    /// <summary>تغيير حالة طلب الشراء (مسودة/مرسل/ملغي).</summary>
    public async Task SetStatusAsync(
        int purchaseOrderId, PurchaseOrderStatus status,
        CancellationToken cancellationToken = default)
    {
        await using var unitOfWork = _unitOfWorkFactory();
        // The current status is checked before the requested one, so a Closed order is refused
        // whatever the new status is.
        var order = await unitOfWork.PurchaseOrders.GetByIdAsync(purchaseOrderId, cancellationToken)
            ?? throw new BusinessRuleException("طلب الشراء لم يعد موجوداً");
        // Only receiving closes an order, and a received order keeps its status, so its stock and
        // supplier invoice are never entered twice.
        if (order.Status == PurchaseOrderStatus.Closed)
            throw new BusinessRuleException("هذا الطلب مستلم ومغلق مسبقاً");
        // Closing is reserved for ReceiveOrderAsync, which also updates stock and the supplier
        // balance.
        if (status == PurchaseOrderStatus.Closed)
            throw new BusinessRuleException("يُغلق طلب الشراء باستلامه فقط");
        order.Status = status;
        await unitOfWork.CommitAsync(cancellationToken);
    }

    /// <summary>تعديل كمية بند في مسودة الطلب.</summary>
    public async Task UpdateLineQuantityAsync(
        int lineId, int quantity, CancellationToken cancellationToken = default)
    {
        // The check runs before the unit of work is opened; quantities of 0 or less are rejected.
        if (quantity < 1)
            throw new BusinessRuleException("الكمية المطلوبة يجب أن تكون واحداً على الأقل");
        await using var unitOfWork = _unitOfWorkFactory();
        var line = await unitOfWork.PurchaseOrderLines.GetByIdAsync(lineId, cancellationToken)
            ?? throw new BusinessRuleException("بند طلب الشراء لم يعد موجوداً");
        // A received order's lines record what entered stock and the invoice, so they stay as
        // received.
        var order = await unitOfWork.PurchaseOrders.GetByIdAsync(line.PurchaseOrderId, cancellationToken);
        // If the parent order is missing, the null-conditional comparison is false and the edit
        // goes ahead.
        if (order?.Status == PurchaseOrderStatus.Closed)
            throw new BusinessRuleException("هذا الطلب مستلم ومغلق مسبقاً");
        line.Quantity = quantity;
        await unitOfWork.CommitAsync(cancellationToken);
    }

    /// <summary>حذف مسودة طلب شراء (المسودات فقط).</summary>
    public async Task DeleteDraftAsync(
        int purchaseOrderId, CancellationToken cancellationToken = default)
    {
        await using var unitOfWork = _unitOfWorkFactory();
        var order = await unitOfWork.PurchaseOrders.GetByIdAsync(purchaseOrderId, cancellationToken)
            ?? throw new BusinessRuleException("طلب الشراء لم يعد موجوداً");
        // Sent, Cancelled and Closed orders cannot be deleted here.
        if (order.Status != PurchaseOrderStatus.Draft)
            throw new BusinessRuleException("يمكن حذف المسودات فقط");
        unitOfWork.PurchaseOrders.Remove(order);
        await unitOfWork.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// كمية الاقتراح: ما يلزم لإعادة التخزين إلى ضعف الحد الأدنى،
    /// مع حد أدنى قطعة واحدة.
    /// </summary>
    private static int SuggestQuantity(InventoryItem item) =>
        Math.Max(1, item.MinQuantity * 2 - item.Quantity);
}
