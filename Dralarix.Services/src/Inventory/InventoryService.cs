/*
 * Saves, deletes and writes off inventory items so that each quantity change is paired with a
 * stock-movement row in the same transaction. SaveItemAsync validates the input and rejects a code
 * already used by another item. Then, in one transaction, it writes the item, optionally replaces
 * its compatible models, optionally posts a supplier purchase and payment, and logs the signed
 * quantity difference. DeleteItemAsync refuses items with consumption or waste history, and
 * TransferToWasteAsync lowers stock while adding a waste record and a movement. The stock monitor
 * is asked for a check only after a quantity-changing transaction returns.
 */
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;

namespace Dralarix.Services.Inventory;

/// <summary>
/// Use-case layer for stock: every save is atomic and writes a signed
/// stock-movement row, so the ledger and the live quantity never diverge.
/// Also the single gate for inventory-item codes.
/// </summary>
public class InventoryService : IInventoryService
{
    /// <summary>
    /// Each operation calls this factory for a fresh unit of work and disposes it when the
    /// operation ends.
    /// </summary>
    private readonly Func<IUnitOfWork> _unitOfWorkFactory;
    private readonly IStockMonitor _stockMonitor;

    public InventoryService(Func<IUnitOfWork> unitOfWorkFactory, IStockMonitor stockMonitor)
    {
        _unitOfWorkFactory = unitOfWorkFactory;
        _stockMonitor = stockMonitor;
    }

    public async Task<InventoryItem> SaveItemAsync(
        InventoryItem item, string userName,
        IReadOnlyCollection<int>? compatibleModelIds = null,
        decimal? paidToSupplier = null,
        CancellationToken cancellationToken = default)
    {
        string name = item.ItemName.Trim();
        // A blank or whitespace code is stored as null, which also keeps it out of the
        // duplicate-code check below.
        string? code = string.IsNullOrWhiteSpace(item.ItemCode) ? null : item.ItemCode.Trim();
        bool isService = item.ItemType == ItemType.Service;
        // Services don't take stock lines; force a zero balance so the
        // shortage monitor never flags them.
        int quantity = isService ? 0 : item.Quantity;

        if (name.Length == 0)
            throw new BusinessRuleException("أدخل اسم الصنف");
        if (item.PurchasePrice < 0 || item.SellingPrice < 0)
            throw new BusinessRuleException("الأسعار لا يمكن أن تكون سالبة");
        if (quantity < 0 || item.MinQuantity < 0)
            throw new BusinessRuleException("الكميات لا يمكن أن تكون سالبة");

        // شراء مادي من مورد — قيمته (الكمية × سعر الشراء) تُضاف
        // لذمة المورد. يُحتسب للصنف الجديد فقط، في نطاق العملية (لا يُكتب
        // بندٌ إذا فشلت المعاملة).
        decimal purchaseValue = item.Id == 0 && !isService && item.SupplierId is not null
            ? quantity * item.PurchasePrice
            : 0;
        // A purchase is posted only when the caller passes an amount paid and the new item has a
        // supplier and a positive value. For example, 10 units at 2500 give 25000: paid 10000 is
        // accepted, 30000 is rejected, and paid 0 posts the purchase with no payment. A null paid
        // amount posts nothing.
        bool recordPurchase = paidToSupplier is not null && purchaseValue > 0;
        if (recordPurchase && (paidToSupplier < 0 || paidToSupplier > purchaseValue))
            throw new BusinessRuleException(
                $"المبلغ المدفوع يجب أن يكون بين صفر وقيمة الشراء ({purchaseValue:N0} د.ع)");

        // The duplicate-code check runs in this unit of work but before the transaction. Excluding
        // item.Id lets an edited item keep its own code, while a new item (Id 0) clashes with any
        // existing holder.
        await using var unitOfWork = _unitOfWorkFactory();

        // Friendly check before hitting the unique index.
        if (code != null && await unitOfWork.Inventory.AnyAsync(
                i => i.ItemCode == code && i.Id != item.Id, cancellationToken))
        {
            throw new BusinessRuleException($"كود الصنف ({code}) مستخدم لصنف آخر");
        }

        var saved = await unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            InventoryItem entity;
            int difference;
            if (item.Id == 0)
            {
                entity = new InventoryItem();
                difference = quantity; // opening balance
                // The new entity is added before its fields are filled; the assignments below
                // apply to new and loaded entities alike.
                await unitOfWork.Inventory.AddAsync(entity, cancellationToken);
            }
            else
            {
                entity = await unitOfWork.Inventory.GetByIdAsync(item.Id, cancellationToken)
                         ?? throw new BusinessRuleException("الصنف لم يعد موجوداً");
                // For an edit, the logged change is the new quantity minus the stored one: stored
                // 7 and new 4 give -3. Turning an item into a service forces its quantity to 0, so
                // a stored 5 becomes a -5 adjustment.
                difference = quantity - entity.Quantity;
            }

            entity.ItemName = name;
            entity.ItemCode = code;
            entity.ItemType = item.ItemType;
            entity.Platform = item.Platform;
            entity.PurchasePrice = item.PurchasePrice;
            entity.SellingPrice = item.SellingPrice;
            entity.Quantity = quantity;
            entity.MinQuantity = isService ? 0 : item.MinQuantity;
            entity.SupplierId = item.SupplierId;
            entity.Notes = string.IsNullOrWhiteSpace(item.Notes) ? null : item.Notes.Trim();
            entity.WarrantyPeriod = string.IsNullOrWhiteSpace(item.WarrantyPeriod)
                ? null : item.WarrantyPeriod.Trim();

            // This runs after Platform is assigned, because the platform check compares models
            // against the entity's new platform. A null list leaves existing links untouched,
            // while an empty list clears them.
            if (compatibleModelIds != null)
            {
                await ReplaceCompatibilityAsync(
                    unitOfWork, entity, item.Id, compatibleModelIds, cancellationToken);
            }

            // نفس معاملة الصنف: يُرَحَّل شراء + دفعة على ذمة المورد في
            // نفس المعاملة، فلا يتعذّر حفظ الصنف بسبب فشل الموازنة ولا
            // العكس — الذمة والأصناف متطابقتان دائماً.
            if (recordPurchase)
            {
                await RecordSupplierPurchaseAsync(
                    unitOfWork, item.SupplierId!.Value, name,
                    quantity, purchaseValue, paidToSupplier!.Value, cancellationToken);
            }

            // Only a real change is logged.
            if (difference != 0)
            {
                // The movement references the item through the navigation property rather than an
                // Id, since a new item's Id is not yet set here.
                await unitOfWork.StockMovements.AddAsync(new StockMovement
                {
                    Item = entity,
                    MovementType = item.Id == 0
                        ? MovementType.OpeningBalance : MovementType.StockAdjustment,
                    Quantity = difference,
                    CreatedBy = userName
                }, cancellationToken);
            }

            return entity;
        }, cancellationToken);

        // This is reached only after the transaction returns without throwing, so a failed save
        // triggers no shortage check.
        _stockMonitor.RequestCheck();
        return saved;
    }

    /// <summary>
    /// يستبدل توافق الصنف مع الموديلات، ولا يقبل موديلاً غير موجود أو من
    /// نظام آخر — يوافق نظام القطعة دائماً.
    /// </summary>
    private static async Task ReplaceCompatibilityAsync(
        IUnitOfWork unitOfWork, InventoryItem entity, int itemId,
        IReadOnlyCollection<int> modelIds, CancellationToken cancellationToken)
    {
        // Duplicates are removed first so the count comparison holds: [3, 3, 5] becomes [3, 5] and
        // needs exactly two models found. Any missing model makes the counts differ.
        var ids = modelIds.Distinct().ToList();
        var models = await unitOfWork.Repository<DeviceModel>()
            .FindAsync(m => ids.Contains(m.Id), cancellationToken);
        if (models.Count != ids.Count)
            throw new BusinessRuleException("أحد الموديلات المختارة لم يعد موجوداً؛ حدّث الشاشة وأعد الاختيار");
        // An item with platform All may link to models of any platform.
        if (entity.Platform != DevicePlatform.All)
        {
            var foreign = models.FirstOrDefault(m => m.Platform != entity.Platform);
            if (foreign is not null)
                throw new BusinessRuleException(
                    $"الموديل ({foreign.ModelName}) لا يتبع نظام القطعة ({entity.Platform.ToLabel()})");
        }

        var links = unitOfWork.Repository<ItemCompatibleModel>();
        // A new item (itemId 0) has no stored links yet, so only an edit deletes the old rows
        // before the chosen set is added.
        if (itemId != 0)
            links.RemoveRange(await links.FindTrackedAsync(l => l.ItemId == itemId, cancellationToken));
        foreach (int modelId in ids)
            await links.AddAsync(new ItemCompatibleModel { Item = entity, DeviceModelId = modelId }, cancellationToken);
    }
    /// <summary>
    /// ذمتنا للمورد: شراء بقيمة الصنف، ودفعة بالمبلغ المدفوع إن وُجد
    /// (مكتوبان في تاريخ حركات المورد)، والمتبقي يبقى على حسابنا.
    /// </summary>
    private static async Task RecordSupplierPurchaseAsync(
        IUnitOfWork unitOfWork, int supplierId, string itemName,
        int quantity, decimal value, decimal paid, CancellationToken cancellationToken)
    {
        var supplier = await unitOfWork.Suppliers.GetByIdAsync(supplierId, cancellationToken)
                       ?? throw new BusinessRuleException("المورد المختار لم يعد موجوداً");
        // The purchase invoice row is always written; a payment row follows only when something
        // was paid.
        var transactions = new List<SupplierTransaction>
        {
            new()
            {
                SupplierId = supplier.Id,
                TransactionType = SupplierTransactionType.PurchaseInvoice,
                Amount = value,
                TransactionDate = DateTime.Now,
                Notes = $"شراء مباشر: {itemName} × {quantity}"
            }
        };
        if (paid > 0)
        {
            transactions.Add(new SupplierTransaction
            {
                SupplierId = supplier.Id,
                TransactionType = SupplierTransactionType.CashPayment,
                Amount = paid,
                TransactionDate = DateTime.Now,
                Notes = $"دفعة عند شراء {itemName}"
            });
        }
        foreach (var transaction in transactions)
        {
            await unitOfWork.SupplierTransactions.AddAsync(transaction, cancellationToken);
            // The supplier balance moves by each row's own BalanceEffect, so the sign of each
            // entry comes from the transaction, not from this loop.
            supplier.CurrentBalance += transaction.BalanceEffect;
        }
    }
    public async Task DeleteItemAsync(int itemId, CancellationToken cancellationToken = default)
    {
        await using var unitOfWork = _unitOfWorkFactory();

        // Anything that consumed parts is history too — its movement and
        // waste rows must be kept, so such an item can't be deleted.
        bool hasHistory = await unitOfWork.StockMovements.AnyAsync(
                              m => m.ItemId == itemId && m.MovementType != MovementType.OpeningBalance
                                                      && m.MovementType != MovementType.StockAdjustment,
                              cancellationToken)
                          || await unitOfWork.WasteRecords.AnyAsync(
                              w => w.ItemId == itemId, cancellationToken);
        if (hasHistory)
            throw new BusinessRuleException(
                "لا يمكن حذف صنف صُرف لأوامر صيانة أو له سجلات توالف");

        await unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            var item = await unitOfWork.Inventory.GetByIdAsync(itemId, cancellationToken)
                       ?? throw new BusinessRuleException("الصنف لم يعد موجوداً");
            // Opening-balance and adjustment movements, the only kinds the history check above
            // allows, are removed together with the item.
            unitOfWork.StockMovements.RemoveRange(
                await unitOfWork.StockMovements.FindTrackedAsync(m => m.ItemId == itemId, cancellationToken));
            unitOfWork.Inventory.Remove(item);
        }, cancellationToken);
    }

    public async Task TransferToWasteAsync(
        int itemId, int quantity, string reason, string userName,
        CancellationToken cancellationToken = default)
    {
        // Zero and negative quantities are rejected before any database work.
        if (quantity < 1)
            throw new BusinessRuleException("أدخل كمية صحيحة للإتلاف");

        await using var unitOfWork = _unitOfWorkFactory();
        await unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            var item = await unitOfWork.Inventory.GetByIdAsync(itemId, cancellationToken)
                       ?? throw new BusinessRuleException("الصنف لم يعد موجوداً");
            if (item.IsService)
                throw new BusinessRuleException("الخدمات ليس لها مخزون يُنقل للتوالف");
            // Writing off the whole stock is allowed: with 3 on hand, a request for 3 leaves 0 and
            // a request for 4 is rejected.
            if (quantity > item.Quantity)
                throw new BusinessRuleException(
                    $"الكمية المتوفرة من ({item.ItemName}) هي {item.Quantity} فقط");

            string? cleanReason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
            item.Quantity -= quantity;
            // CostPrice copies the item's current purchase price, so later price edits leave this
            // record's value unchanged.
            await unitOfWork.WasteRecords.AddAsync(new WasteRecord
            {
                ItemId = item.Id,
                Quantity = quantity,
                CostPrice = item.PurchasePrice,
                Reason = cleanReason,
                LoggedBy = userName
            }, cancellationToken);
            // The movement stores a positive quantity, unlike the signed difference used for
            // adjustments. The Waste type is what marks it as a decrease.
            await unitOfWork.StockMovements.AddAsync(new StockMovement
            {
                ItemId = item.Id,
                MovementType = MovementType.Waste,
                Quantity = quantity,
                CreatedBy = userName,
                Notes = cleanReason
            }, cancellationToken);
        }, cancellationToken);

        // As in SaveItemAsync, the check is requested only after the write-off commits.
        _stockMonitor.RequestCheck();
    }
}
