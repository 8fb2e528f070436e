using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;
using Dralarix.Services.Customers;

namespace Dralarix.Services.Orders;

/// <summary>
/// استلام الأجهزة وفواتيرها، وتغيير حالتها، وحذفها. Each call is one transaction: stock, payments,
/// the technician's commission and the order change together. The callers check the user's
/// permissions before calling and pass the acting user's name.
/// </summary>
public class OrderService : IOrderService
{
    private readonly Func<IUnitOfWork> _unitOfWorkFactory;
    private readonly ICloudTrackingService _tracking;
    private readonly IStockMonitor _stockMonitor;

    public OrderService(Func<IUnitOfWork> unitOfWorkFactory, ICloudTrackingService tracking, IStockMonitor stockMonitor)
    {
        _unitOfWorkFactory = unitOfWorkFactory;
        _tracking = tracking;
        _stockMonitor = stockMonitor;
    }

    public async Task<DeviceOrder> CreateAsync(
        DeviceOrder order, IReadOnlyList<OrderLineInput> lines, string userName,
        IReadOnlyList<byte[]>? images = null, CancellationToken cancellationToken = default)
    {
        await using var unitOfWork = _unitOfWorkFactory();
        var issued = await unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            var customer = await CustomerService.GetOrCreateAsync(
                unitOfWork, order.CustomerName ?? string.Empty, order.CustomerPhone ?? string.Empty, cancellationToken);
            var issued = await ReceiveAsync(unitOfWork, order, lines, customer, order.CustomerName, order.CustomerPhone, userName, cancellationToken);
            await unitOfWork.Devices.AddAsync(order, cancellationToken);
            await AddImagesAsync(unitOfWork, [(order, images)], cancellationToken);
            return issued;
        }, cancellationToken);

        if (issued) _stockMonitor.RequestCheck();
        return order;
    }

    /// <summary>
    /// One invoice for one customer; its devices keep the order of the requests, and the deposit
    /// is spread over them in that order, each taking at most its own total.
    /// </summary>
    public async Task<ServiceInvoice> CreateInvoiceAsync(
        string customerName, string? customerPhone, IReadOnlyList<NewDeviceRequest> devices,
        decimal deposit, string userName, PaymentMethod depositMethod = PaymentMethod.Cash,
        CancellationToken cancellationToken = default)
    {
        if (devices.Count == 0)
            throw new BusinessRuleException("أضف جهازاً واحداً على الأقل إلى الفاتورة");

        await using var unitOfWork = _unitOfWorkFactory();
        var (invoice, issued) = await unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            var customer = await CustomerService.GetOrCreateAsync(unitOfWork, customerName, customerPhone ?? string.Empty, cancellationToken);
            var invoice = new ServiceInvoice
            {
                CreatedBy = userName,
                Customer = customer,
                CustomerName = customerName.Trim(),
                CustomerPhone = customer?.Phone ?? customerPhone?.Trim() ?? string.Empty
            };
            var issued = false;
            foreach (var request in devices)
            {
                issued |= await ReceiveAsync(unitOfWork, request.Order, request.Lines, customer,
                    invoice.CustomerName, invoice.CustomerPhone, userName, cancellationToken);
                invoice.Devices.Add(request.Order);
            }

            if (deposit < 0 || deposit > invoice.Total)
                throw new BusinessRuleException("الدفعة المقدمة يجب أن تكون بين صفر وإجمالي الفاتورة");
            var left = deposit;
            foreach (var order in invoice.Devices)
            {
                var share = Math.Min(left, Math.Max(0, order.Total));
                left -= share;
                order.ApplyPayments(share);
                if (share > 0)
                    order.Payments.Add(new DevicePayment
                    {
                        Device = order, Amount = share, PaymentType = PaymentType.Deposit,
                        PaymentMethod = depositMethod, ReceivedBy = userName
                    });
            }

            await unitOfWork.Invoices.AddAsync(invoice, cancellationToken);
            await AddImagesAsync(unitOfWork, devices.Select(d => (d.Order, d.Images)).ToList(), cancellationToken);
            return (invoice, issued);
        }, cancellationToken);

        if (issued) _stockMonitor.RequestCheck();
        return invoice;
    }

    /// <summary>
    /// Applies one status change with its price, part, payment, technician and warranty changes.
    /// A higher final total than the order's is booked as labour, a lower one as discount.
    /// </summary>
    public async Task<DeviceOrder> UpdateStatusAsync(
        StatusUpdateRequest request, string userName, CancellationToken cancellationToken = default)
    {
        if (request.FinalTotal < 0)
            throw new BusinessRuleException("التكلفة النهائية لا يمكن أن تكون سالبة");
        if (request.Payments.Any(p => p.Amount < 0))
            throw new BusinessRuleException("المبلغ المدفوع لا يمكن أن يكون سالباً");

        await using var unitOfWork = _unitOfWorkFactory();
        var (order, issued) = await unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            var order = await unitOfWork.Devices.GetByIdAsync(request.DeviceId, cancellationToken)
                        ?? throw new BusinessRuleException("أمر الصيانة غير موجود");
            var previous = order.Status;
            var issued = await AddLinesAsync(unitOfWork, order, request.AddedLines, userName, cancellationToken);

            order.Recalculate();
            var change = request.FinalTotal - order.Total;
            if (change > 0) order.LaborCost += change;
            else order.Discount -= change;
            order.Recalculate();

            order.Status = request.NewStatus;
            order.TechnicalNotes = request.TechnicalNotes;
            order.TechnicianId = request.TechnicianId;
            order.WarrantyDays = request.WarrantyDays;
            if (order.Status == DeviceStatus.Repaired && previous != DeviceStatus.Repaired) order.RepairedAt = DateTime.Now;
            if (order.Status == DeviceStatus.Delivered && previous != DeviceStatus.Delivered) order.DeliveredAt = DateTime.Now;

            // The ledger holds what was paid before; this request's payments and a refund add to it.
            var paid = order.Paid;
            var paymentType = order.Status == DeviceStatus.Delivered ? PaymentType.FinalDelivery : PaymentType.Installment;
            foreach (var part in request.Payments.Where(p => p.Amount > 0))
            {
                await AddPaymentAsync(unitOfWork, order, part.Amount, paymentType, part.Method, userName, cancellationToken);
                paid += part.Amount;
            }
            // A refund pays back everything paid so far, from the cash box, as a negative entry.
            if (request.RefundCustomer && paid > 0)
            {
                await AddPaymentAsync(unitOfWork, order, -paid, PaymentType.Refund, PaymentMethod.Cash, userName, cancellationToken);
                paid = 0;
            }
            order.ApplyPayments(paid);

            if (order.Status == DeviceStatus.Delivered && order.Remaining > 0 && !request.AllowRemainingOnDelivery)
                throw new BusinessRuleException($"على الجهاز مبلغ متبقٍ ({order.Remaining:N0} د.ع)؛ سدّده أو اسمح بالتسليم بالباقي");

            if (order.Status == DeviceStatus.Delivered && previous != DeviceStatus.Delivered)
                await AccrueCommissionAsync(unitOfWork, order, userName, cancellationToken);
            if (order.Status == DeviceStatus.Cancelled && previous != DeviceStatus.Cancelled)
                await ReverseCommissionAsync(unitOfWork, order, userName, cancellationToken);
            if (request.RestockParts)
                await RestockAsync(unitOfWork, order, userName, cancellationToken);
            await DisposeExternalPartsAsync(unitOfWork, order, request.ExternalParts, userName, cancellationToken);

            // The cloud worker pushes every order whose flag is down.
            order.IsCloudSynced = false;
            return (order, issued);
        }, cancellationToken);

        if (issued) _stockMonitor.RequestCheck();
        return order;
    }

    /// <summary>
    /// Soft delete: the order leaves the lists with its payments, the stock parts it holds go back,
    /// its standing commission is reversed, its external parts go where the user chose, and its
    /// tracking record is cancelled once the delete is saved.
    /// </summary>
    public async Task DeleteAsync(
        int deviceId, string userName, ExternalPartsDisposition? externalParts = null,
        CancellationToken cancellationToken = default)
    {
        await using var unitOfWork = _unitOfWorkFactory();
        var trackingId = await unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            var order = await unitOfWork.Devices.GetByIdAsync(deviceId, cancellationToken)
                        ?? throw new BusinessRuleException("أمر الصيانة غير موجود");
            await RestockAsync(unitOfWork, order, userName, cancellationToken);
            await DisposeExternalPartsAsync(unitOfWork, order, externalParts, userName, cancellationToken);
            await ReverseCommissionAsync(unitOfWork, order, userName, cancellationToken);
            foreach (var payment in await unitOfWork.Payments.FindTrackedAsync(p => p.DeviceId == order.Id, cancellationToken))
            {
                payment.IsDeleted = true;
                payment.DeletedAt = DateTime.Now;
            }
            order.DeletedBy = userName;
            unitOfWork.Devices.Remove(order);
            return order.TrackingId;
        }, cancellationToken);

        if (!string.IsNullOrWhiteSpace(trackingId))
            await _tracking.CancelAsync(trackingId, cancellationToken);
    }

    /// <summary>A new order's customer, stamps and lines; returns true when parts left stock.</summary>
    private static async Task<bool> ReceiveAsync(
        IUnitOfWork unitOfWork, DeviceOrder order, IReadOnlyList<OrderLineInput> lines, Customer? customer,
        string? customerName, string? customerPhone, string userName, CancellationToken cancellationToken)
    {
        order.Customer = customer;
        order.CustomerName = customerName?.Trim();
        order.CustomerPhone = customer?.Phone ?? customerPhone?.Trim();
        order.ReceivedAt = DateTime.Now;
        order.CreatedBy = userName;
        order.IsCloudSynced = false;
        // A new order's parts price and cost come from its lines alone.
        order.PartsCost = order.ShopCost = 0;
        var issued = await AddLinesAsync(unitOfWork, order, lines, userName, cancellationToken);
        order.Recalculate();
        return issued;
    }

    /// <summary>
    /// Adds the lines to the order's parts price and cost. A part from stock leaves it through an
    /// IssuedToOrder movement; services and external parts touch no stock. Returns true when
    /// parts left stock.
    /// </summary>
    private static async Task<bool> AddLinesAsync(
        IUnitOfWork unitOfWork, DeviceOrder order, IReadOnlyList<OrderLineInput> lines, string userName,
        CancellationToken cancellationToken)
    {
        var issued = false;
        foreach (var input in lines)
        {
            if (input.Quantity < 1 || input.UnitPrice < 0 || input.UnitCost < 0)
                throw new BusinessRuleException("راجع الكميات والأسعار في بنود الجهاز");
            var line = new DeviceOrderLine
            {
                ItemId = input.InventoryItemId, IsService = input.IsService, Description = input.Name.Trim(),
                Quantity = input.Quantity, UnitPrice = input.UnitPrice, UnitCost = input.UnitCost,
                WarrantyText = string.IsNullOrWhiteSpace(input.WarrantyText) ? null : input.WarrantyText.Trim()
            };
            order.Lines.Add(line);
            order.PartsCost += line.LineTotal;
            order.ShopCost += line.Quantity * line.UnitCost;

            if (input.InventoryItemId is not int itemId || input.IsService) continue;
            var item = await unitOfWork.Inventory.GetByIdAsync(itemId, cancellationToken)
                       ?? throw new BusinessRuleException("إحدى القطع لم تعد موجودة في المخزن");
            if (item.IsService) continue;
            if (!item.HasStock(input.Quantity))
                throw new BusinessRuleException($"الكمية المتوفرة من ({item.ItemName}) هي {item.Quantity} فقط");
            item.Quantity -= input.Quantity;
            await unitOfWork.StockMovements.AddAsync(new StockMovement
            {
                Item = item, MovementType = MovementType.IssuedToOrder, Quantity = input.Quantity,
                Device = order, CreatedBy = userName
            }, cancellationToken);
            issued = true;
        }
        return issued;
    }

    /// <summary>Images need their order's id, so the orders are saved first (inside the transaction).</summary>
    private static async Task AddImagesAsync(
        IUnitOfWork unitOfWork, IReadOnlyList<(DeviceOrder Order, IReadOnlyList<byte[]>? Images)> devices,
        CancellationToken cancellationToken)
    {
        if (devices.All(d => d.Images is not { Count: > 0 })) return;
        if (devices.Any(d => d.Images!.Count > DeviceImage.MaxPerDevice))
            throw new BusinessRuleException($"الحد الأقصى {DeviceImage.MaxPerDevice} صور لكل جهاز");
        await unitOfWork.CommitAsync(cancellationToken);
        foreach (var (order, images) in devices)
            foreach (var content in images ?? [])
                await unitOfWork.Images.AddAsync(new DeviceImage { DeviceId = order.Id, Content = content }, cancellationToken);
    }

    private static Task AddPaymentAsync(
        IUnitOfWork unitOfWork, DeviceOrder order, decimal amount, PaymentType type, PaymentMethod method,
        string userName, CancellationToken cancellationToken) =>
        unitOfWork.Payments.AddAsync(new DevicePayment
        {
            DeviceId = order.Id, Amount = amount, PaymentType = type, PaymentMethod = method, ReceivedBy = userName
        }, cancellationToken);

    /// <summary>
    /// The technician earns the commission on the delivered order's net profit, once: an order
    /// whose commission still stands (delivered again without a cancel) earns none, nor does a
    /// warranty claim.
    /// </summary>
    private static async Task AccrueCommissionAsync(
        IUnitOfWork unitOfWork, DeviceOrder order, string userName, CancellationToken cancellationToken)
    {
        if (order.TechnicianId is not int technicianId || order.IsWarrantyClaim) return;
        if ((await CommissionsOfAsync(unitOfWork, order.Id, cancellationToken)).Sum(t => t.BalanceEffect) > 0) return;
        var technician = await unitOfWork.Users.GetByIdAsync(technicianId, cancellationToken)
                         ?? throw new BusinessRuleException("الفني لم يعد موجوداً");
        var amount = technician.CalculateCommission(order.NetProfit);
        if (amount <= 0) return;
        await unitOfWork.Repository<TechnicianTransaction>().AddAsync(new TechnicianTransaction
        {
            TechnicianId = technicianId, TransactionType = TechnicianTransactionType.Commission, Amount = amount,
            DeviceId = order.Id, CreatedBy = userName, Notes = $"عمولة أمر الصيانة رقم {order.Id}"
        }, cancellationToken);
    }

    /// <summary>A cancelled order takes back each technician's standing commission on it.</summary>
    private static async Task ReverseCommissionAsync(
        IUnitOfWork unitOfWork, DeviceOrder order, string userName, CancellationToken cancellationToken)
    {
        var standing = (await CommissionsOfAsync(unitOfWork, order.Id, cancellationToken))
            .GroupBy(t => t.TechnicianId)
            .Select(g => (TechnicianId: g.Key, Amount: g.Sum(t => t.BalanceEffect)))
            .Where(c => c.Amount > 0);
        foreach (var (technicianId, amount) in standing)
            await unitOfWork.Repository<TechnicianTransaction>().AddAsync(new TechnicianTransaction
            {
                TechnicianId = technicianId, TransactionType = TechnicianTransactionType.CommissionReversal,
                Amount = amount, DeviceId = order.Id, CreatedBy = userName,
                Notes = $"عكس عمولة أمر الصيانة الملغى رقم {order.Id}"
            }, cancellationToken);
    }

    private static Task<IReadOnlyList<TechnicianTransaction>> CommissionsOfAsync(
        IUnitOfWork unitOfWork, int deviceId, CancellationToken cancellationToken) =>
        unitOfWork.Repository<TechnicianTransaction>().FindAsync(
            t => t.DeviceId == deviceId && (t.TransactionType == TechnicianTransactionType.Commission
                                            || t.TransactionType == TechnicianTransactionType.CommissionReversal),
            cancellationToken);

    /// <summary>
    /// Returns to stock what the order still holds of each item (issued less already returned),
    /// so asking twice returns nothing twice.
    /// </summary>
    private static async Task RestockAsync(
        IUnitOfWork unitOfWork, DeviceOrder order, string userName, CancellationToken cancellationToken)
    {
        var held = (await unitOfWork.StockMovements.FindAsync(
                m => m.DeviceId == order.Id && (m.MovementType == MovementType.IssuedToOrder
                                                || m.MovementType == MovementType.ReturnFromOrder), cancellationToken))
            .GroupBy(m => m.ItemId)
            .Select(g => (ItemId: g.Key, Quantity: g.Sum(m => m.MovementType == MovementType.IssuedToOrder ? m.Quantity : -m.Quantity)))
            .Where(h => h.Quantity > 0);
        foreach (var (itemId, quantity) in held)
        {
            var item = await unitOfWork.Inventory.GetByIdAsync(itemId, cancellationToken)
                       ?? throw new BusinessRuleException("إحدى القطع لم تعد موجودة في المخزن");
            item.Quantity += quantity;
            await unitOfWork.StockMovements.AddAsync(new StockMovement
            {
                ItemId = itemId, MovementType = MovementType.ReturnFromOrder, Quantity = quantity,
                DeviceId = order.Id, CreatedBy = userName
            }, cancellationToken);
        }
    }

    /// <summary>
    /// External parts (no stock item, not a service) added to stock join the item of the same name,
    /// or a new item at their cost and price; returned to the supplier or written off, they leave
    /// the shop and stock is untouched.
    /// </summary>
    private static async Task DisposeExternalPartsAsync(
        IUnitOfWork unitOfWork, DeviceOrder order, ExternalPartsDisposition? disposition, string userName,
        CancellationToken cancellationToken)
    {
        if (disposition != ExternalPartsDisposition.AddedToStock) return;
        var items = new Dictionary<string, InventoryItem>();
        foreach (var line in await unitOfWork.OrderLines.FindAsync(
                     l => l.DeviceId == order.Id && l.ItemId == null && !l.IsService, cancellationToken))
        {
            if (!items.TryGetValue(line.Description, out var item))
            {
                item = (await unitOfWork.Inventory.FindTrackedAsync(
                           i => i.ItemName == line.Description && i.ItemType == ItemType.SparePart, cancellationToken)).FirstOrDefault();
                if (item is null)
                {
                    // Not a stocked line, so no reorder level.
                    item = new InventoryItem
                    {
                        ItemName = line.Description, PurchasePrice = line.UnitCost, SellingPrice = line.UnitPrice, MinQuantity = 0
                    };
                    await unitOfWork.Inventory.AddAsync(item, cancellationToken);
                }
                items[line.Description] = item;
            }
            item.Quantity += line.Quantity;
            await unitOfWork.StockMovements.AddAsync(new StockMovement
            {
                Item = item, MovementType = MovementType.ReturnFromOrder, Quantity = line.Quantity,
                DeviceId = order.Id, CreatedBy = userName, Notes = "قطعة خارجية أُضيفت للمخزن"
            }, cancellationToken);
        }
    }
}
