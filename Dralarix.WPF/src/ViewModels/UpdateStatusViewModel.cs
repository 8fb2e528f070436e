/*
 * Backs a dialog that moves one device repair order to a new status. Initialize copies the order
 * into observable properties, then starts three background loads (images, catalog with model
 * compatibility, technicians), each with its own unit of work. The status change handler resets
 * parts and cost for Cancelled or CustomerRejected and re-suggests the payment. Catalog or manual
 * parts become lines that raise FinalCost by their total. SaveAsync checks permissions, asks about
 * restocking and external parts, sends one StatusUpdateRequest, runs WhatsApp and warranty-print
 * follow-ups, then raises CloseRequested with true; Cancel raises it with false.
 */
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;
using Dralarix.WPF.Infrastructure;

namespace Dralarix.WPF.ViewModels;

public partial class UpdateStatusViewModel : ObservableObject
{
    /// <summary>
    /// Each call yields a new unit of work. Every loader and follow-up step disposes its own with
    /// await using, so the concurrent background loads never share one.
    /// </summary>
    private readonly Func<IUnitOfWork> _unitOfWorkFactory;
    private readonly IOrderService _orders;
    private readonly IUserSession _session;
    private readonly ISettingsService _settings;
    private readonly IReceiptPrintService _receiptPrinter;
    private readonly IWhatsAppService _whatsApp;
    private readonly INotificationService _notifications;
    private readonly IDeviceModelService _deviceModels;
    private readonly IDialogService _dialogs;
    /// <summary>
    /// Set by Initialize and null before then, which is why ShowImages and ApplyCatalogFilter check
    /// it before use.
    /// </summary>
    private DeviceOrder? _order;
    private int _deviceId;
    private decimal _partsCost;
    [ObservableProperty]
    private string _orderSummary = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDelivery))]
    private DeviceStatus _selectedStatus;
    /// <summary>
    /// Besides the attribute notifications, OnFinalCostChanged re-suggests PaymentNow whenever this
    /// changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Remaining)), NotifyPropertyChangedFor(nameof(RemainingAfterPayment))]
    private decimal _finalCost;
    [ObservableProperty]
    private decimal _paid;
    /// <summary>
    /// The first payment part; in split mode SecondPaymentAmount is added on top in
    /// TotalPaymentNow.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(RemainingAfterPayment)), NotifyPropertyChangedFor(nameof(TotalPaymentNow))]
    private decimal _paymentNow;
    [ObservableProperty]
    private PaymentMethod _selectedPaymentMethod;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(RemainingAfterPayment)), NotifyPropertyChangedFor(nameof(TotalPaymentNow))]
    private bool _isSplitPayment;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(RemainingAfterPayment)), NotifyPropertyChangedFor(nameof(TotalPaymentNow))]
    private decimal _secondPaymentAmount;
    [ObservableProperty]
    private PaymentMethod _secondPaymentMethod = PaymentMethod.Cash;
    [ObservableProperty]
    private string? _technicalReport = string.Empty;
    [ObservableProperty]
    private TechnicianOption? _selectedTechnician;
    [ObservableProperty]
    private int _warrantyDays;
    [ObservableProperty]
    private bool _allowRemaining;
    [ObservableProperty]
    private bool _sendWhatsApp;
    [ObservableProperty]
    private bool _printWarranty = true;
    [ObservableProperty]
    private bool _isBusy;
    [ObservableProperty]
    private string? _errorMessage;
    [ObservableProperty]
    private bool _hasImages;
    [ObservableProperty]
    private bool _showAllCatalog;
    /// <summary>
    /// Changing the selection re-evaluates AddPartCommand, so the add action is enabled only while
    /// an item is selected.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AddPartCommand))]
    private CatalogItem? _selectedCatalogItem;
    [ObservableProperty]
    private int _partQuantity = 1;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AddManualPartCommand))]
    private string _manualPartName = string.Empty;
    [ObservableProperty]
    private decimal? _manualPartCost;
    [ObservableProperty]
    private decimal? _manualPartPrice;
    [ObservableProperty]
    private string _manualPartWarranty = string.Empty;
    /// <summary>
    /// Copied from the order in Initialize; while true, AddLine zeroes the unit price of
    /// non-service lines, so parts are free but services are still charged.
    /// </summary>
    [ObservableProperty]
    private bool _isWarrantyClaim;
    private decimal _discount;
    /// <summary>
    /// Number of saved lines for this device that reference an inventory item, counted by
    /// LoadCatalogAsync; SaveAsync offers to restock only when it is above zero.
    /// </summary>
    private int _stockLineCount;
    [ObservableProperty]
    private bool _refundCustomer = true;
    /// <summary>
    /// Descriptions of saved non-service lines with no inventory item, with " ×n" appended when the
    /// quantity exceeds 1; SaveAsync passes them to the disposition dialog.
    /// </summary>
    private IReadOnlyList<string> _externalParts = [];
    [ObservableProperty]
    private bool _isAdditionalFault;
    [ObservableProperty]
    private string _additionalFault = string.Empty;

    public ObservableCollection<byte[]> Images { get; } = [];
    public string LockValue { get; private set; } = string.Empty;
    public IReadOnlyList<DeviceStatus> Statuses { get; }
    public ObservableCollection<TechnicianOption> Technicians { get; } = [];
    public IReadOnlyList<PaymentMethod> PaymentMethods { get; } = Enum.GetValues<PaymentMethod>();
    public IReadOnlyList<string> WarrantyOptions { get; } = WarrantyPresets.All;
    public bool HasAddedLines => AddedLines.Count > 0;
    public bool IsRejection => SelectedStatus == DeviceStatus.CustomerRejected;
    public bool IsCancellation => SelectedStatus == DeviceStatus.Cancelled;
    /// <summary>
    /// A refund is offered only when cancelling an order on which money has already been paid.
    /// </summary>
    public bool ShowRefundOption => IsCancellation && Paid > 0m;
    public string RefundLabel => $"إرجاع المبلغ المدفوع ({Paid:N0} د.ع) للعميل من الصندوق";
    /// <summary>
    /// An additional fault can be started only once at a time and never from a delivered, cancelled
    /// or rejected status.
    /// </summary>
    public bool CanReportAdditionalFault =>
        !IsAdditionalFault &&
        SelectedStatus is not (DeviceStatus.Delivered or DeviceStatus.Cancelled or DeviceStatus.CustomerRejected);

    /// <summary>
    /// Sets the flag before switching to AwaitingApproval, so the status handler sees the flag
    /// already on and keeps it. CanReportAdditionalFault is computed and has no attribute, so it is
    /// raised by hand.
    /// </summary>
    [RelayCommand]
    private void StartAdditionalFault()
    {
        IsAdditionalFault = true;
        SelectedStatus = DeviceStatus.AwaitingApproval;
        if (CanSendWhatsApp) SendWhatsApp = true;
        OnPropertyChanged(nameof(CanReportAdditionalFault));
    }

    /// <summary>
    /// Leaves SelectedStatus unchanged; only the flag and fault text are cleared.
    /// </summary>
    [RelayCommand]
    private void CancelAdditionalFault()
    {
        IsAdditionalFault = false;
        AdditionalFault = string.Empty;
        OnPropertyChanged(nameof(CanReportAdditionalFault));
    }

    public bool IsQuote => SelectedStatus == DeviceStatus.AwaitingApproval;
    public bool CanAddParts => !IsRejection && !IsCancellation;
    public string FinalCostHint => IsRejection || IsCancellation ? "أجور الفحص (إن وُجدت)" : IsQuote ? "التكلفة الإجمالية المقترحة على العميل" : "التكلفة النهائية";
    public string WhatsAppLabel => IsQuote
        ? "إرسال عرض السعر للعميل عبر واتساب (العطل والقطع والتكلفة)"
        : "إرسال رسالة واتساب للعميل بالحالة الجديدة";

    private bool CanAddPart() => SelectedCatalogItem is not null;

    /// <summary>
    /// Quantity is clamped to at least 1. Stock is checked against lines already picked for the
    /// same item: with Available 3 and a stock-tracked line of 2 already added, picking 2 gives 4
    /// &gt; 3 and is rejected. Services and items without an inventory id skip the check. On
    /// success the picker resets to no selection and quantity 1.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAddPart))]
    private void AddPart()
    {
        var item = SelectedCatalogItem;
        if (item is null) return;
        var quantity = Math.Max(1, PartQuantity);
        var alreadyPicked = AddedLines
            .Where(l => l.Item.InventoryItemId == item.InventoryItemId && l.IsStockTracked)
            .Sum(l => l.Quantity);
        if (!item.IsService && item.InventoryItemId is not null && quantity + alreadyPicked > item.Available)
        {
            ErrorMessage = $"الكمية المتوفرة من ({item.Name}) هي {item.Available} فقط";
            return;
        }
        AddLine(new OrderLine(item, quantity, item.WarrantyPeriod));
        SelectedCatalogItem = null;
        PartQuantity = 1;
    }

    private bool CanAddManualPart() => !string.IsNullOrWhiteSpace(ManualPartName);

    /// <summary>
    /// Empty cost or price count as 0, and negatives are rejected. The line gets a catalog item
    /// with no inventory id, not a service and 0 available, always with quantity 1. The input
    /// fields are cleared after adding.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAddManualPart))]
    private void AddManualPart()
    {
        var cost = ManualPartCost ?? 0m;
        var price = ManualPartPrice ?? 0m;
        if (cost < 0m || price < 0m)
        {
            ErrorMessage = "التكلفة والسعر لا يمكن أن يكونا سالبين";
            return;
        }
        AddLine(new OrderLine(new CatalogItem(null, ManualPartName.Trim(), false, price, cost, 0, true),
            1, ManualPartWarranty));
        ManualPartName = string.Empty;
        ManualPartCost = null;
        ManualPartPrice = null;
        ManualPartWarranty = string.Empty;
    }

    /// <summary>
    /// Clears any earlier error, then applies the warranty-claim rule before adding, so FinalCost
    /// grows by the already-zeroed line total. HasAddedLines is computed from the collection and
    /// needs a manual notification.
    /// </summary>
    private void AddLine(OrderLine line)
    {
        ErrorMessage = null;
        if (IsWarrantyClaim && !line.Item.IsService)
            line.UnitPrice = 0m;
        AddedLines.Add(line);
        FinalCost += line.LineTotal;
        OnPropertyChanged(nameof(HasAddedLines));
    }

    /// <summary>
    /// Ignores null or lines not in the collection. FinalCost is floored at zero: if the user
    /// lowered it to 50 and removes an 80 line, the result is 0, not −30.
    /// </summary>
    [RelayCommand]
    private void RemovePart(OrderLine? line)
    {
        if (line is null || !AddedLines.Remove(line)) return;
        FinalCost = Math.Max(0m, FinalCost - line.LineTotal);
        OnPropertyChanged(nameof(HasAddedLines));
    }

    /// <summary>
    /// Reads the device's saved lines for the restock and external-part data. It then builds the
    /// unfiltered catalog from inventory items that are services or in stock, plus service records
    /// with no inventory id and 0 quantity, sorted by name. Any exception is swallowed, leaving the
    /// catalog as it was.
    /// </summary>
    private async Task LoadCatalogAsync()
    {
        try
        {
            await using var unitOfWork = _unitOfWorkFactory();
            var deviceId = _deviceId;
            var lines = await unitOfWork.OrderLines.FindAsync(l => l.DeviceId == deviceId);
            _stockLineCount = lines.Count(l => l.ItemId is not null);
            _externalParts = [.. lines
                .Where(l => l.ItemId is null && !l.IsService)
                .Select(l => l.Quantity > 1 ? $"{l.Description} ×{l.Quantity}" : l.Description)];
            var items = await unitOfWork.Inventory.GetAllAsync();
            var services = await unitOfWork.Services.GetAllAsync();
            var compatibility = await _deviceModels.GetCompatibilityAsync();
            var models = await _deviceModels.GetAllAsync();
            _allModels = [.. models];
            _allCatalog = items
                .Where(i => i.IsService || i.Quantity > 0)
                .Select(i => new CatalogItem(i.Id, i.ItemName, i.IsService, i.SellingPrice, i.PurchasePrice, i.Quantity, false, i.Platform, compatibility.GetValueOrDefault(i.Id), i.WarrantyPeriod))
                .Concat(services.Select(s => new CatalogItem(null, s.ServiceName, true, s.Price, s.Cost, 0, false, s.Platform)))
                .OrderBy(c => c.Name)
                .ToList();
            ApplyCatalogFilter();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Picks a device model in three stages. First an exact case-insensitive name match. Next the
    /// longest model name contained in the device name: "iPhone 13 Pro Max" prefers "iPhone 13 Pro"
    /// over "iPhone 13". Last the shortest model name containing the device name. The platform
    /// comes from the model, or else from name prefixes. The filter is then chosen in order:
    /// show-all, matched model, platform only, everything.
    /// </summary>
    private void ApplyCatalogFilter()
    {
        var deviceName = _order?.DeviceName?.Trim() ?? string.Empty;
        Core.Entities.DeviceModel? matched = null;
        if (!string.IsNullOrWhiteSpace(deviceName) && _allModels.Count > 0)
        {
            matched = _allModels.FirstOrDefault(m =>
                string.Equals(m.ModelName, deviceName, StringComparison.OrdinalIgnoreCase));
            matched ??= _allModels
                .Where(m => deviceName.Contains(m.ModelName, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(m => m.ModelName.Length)
                .FirstOrDefault();
            matched ??= _allModels
                .Where(m => m.ModelName.Contains(deviceName, StringComparison.OrdinalIgnoreCase))
                .OrderBy(m => m.ModelName.Length)
                .FirstOrDefault();
        }
        var platform = matched?.Platform;
        if (platform is null && !string.IsNullOrWhiteSpace(deviceName))
        {
            // Lower-cased once so the prefix checks are case-insensitive; a name matching none of
            // them leaves platform null and falls through to the unfiltered branch.
            var name = deviceName.ToLowerInvariant();
            if (name.StartsWith("iphone") || name.StartsWith("ipad") || name.Contains("ios") || name.StartsWith("apple"))
                platform = DevicePlatform.iOS;
            else if (name.StartsWith("samsung") || name.StartsWith("galaxy") || name.StartsWith("xiaomi") ||
                     name.StartsWith("redmi") || name.StartsWith("huawei") || name.StartsWith("honor") ||
                     name.StartsWith("oppo") || name.StartsWith("vivo") || name.StartsWith("realme") ||
                     name.StartsWith("infinix") || name.StartsWith("tecno"))
                platform = DevicePlatform.Android;
        }

        var modelId = matched?.Id;

        IEnumerable<CatalogItem> filtered;
        if (ShowAllCatalog)
        {
            filtered = _allCatalog;
            CatalogHint = "عرض كل القطع والخدمات بدون تصفية";
        }
        else if (matched is not null)
        {
            // A matched model narrows by both platform and model compatibility, using the id found
            // above.
            filtered = _allCatalog.Where(c => c.Platform.IsAvailableFor(platform) && c.FitsModel(modelId)).ToList();
            CatalogHint = $"قطع وخدمات متوافقة مع {matched.ModelName}";
        }
        else if (platform is not null)
        {
            filtered = _allCatalog.Where(c => c.Platform.IsAvailableFor(platform)).ToList();
            var platformLabel = platform == DevicePlatform.iOS ? "Apple / iOS" : platform == DevicePlatform.Android ? "Android" : platform.ToString();
            CatalogHint = $"قطع وخدمات خاصة بنظام {platformLabel}";
        }
        else
        {
            filtered = _allCatalog;
            CatalogHint = "عرض كل القطع والخدمات";
        }

        // Catalog is get-only and bound by the view, so it is refilled in place rather than
        // replaced.
        Catalog.Clear();
        foreach (var item in filtered)
            Catalog.Add(item);

        // Drops a selection hidden by the new filter, so AddPart cannot add an item the list no
        // longer shows.
        if (SelectedCatalogItem is not null && !Catalog.Contains(SelectedCatalogItem))
            SelectedCatalogItem = null;
    }

    /// <summary>
    /// Unfiltered caches filled by LoadCatalogAsync; toggling ShowAllCatalog refilters from them
    /// without going back to the database.
    /// </summary>
    private List<Core.Entities.DeviceModel> _allModels = [];
    private List<CatalogItem> _allCatalog = [];
    [ObservableProperty]
    private string _catalogHint = string.Empty;
    public ObservableCollection<CatalogItem> Catalog { get; } = [];
    public ObservableCollection<OrderLine> AddedLines { get; } = [];

    public DeviceLockType LockType { get; private set; }
    /// <summary>
    /// Both lock flags also require a non-empty LockValue, so a lock type with no stored value
    /// shows nothing.
    /// </summary>
    public bool HasPasswordLock => LockType == DeviceLockType.Password && LockValue.Length > 0;
    public bool HasPatternLock => LockType == DeviceLockType.Pattern && LockValue.Length > 0;

    /// <summary>
    /// The second amount counts only in split mode, even if a value is still entered.
    /// </summary>
    public decimal TotalPaymentNow => PaymentNow + (IsSplitPayment ? SecondPaymentAmount : 0m);
    public event EventHandler<bool>? CloseRequested;

    public bool IsDelivery => SelectedStatus == DeviceStatus.Delivered;
    public bool CanSendWhatsApp => _session.Can(u => u.CanSendWhatsApp);
    public bool CanEditCost => _session.Can(u => u.CanEditOrder);
    /// <summary>
    /// Negative when more has been paid than the final cost.
    /// </summary>
    public decimal Remaining => FinalCost - Paid;
    /// <summary>
    /// Example: FinalCost 100, Paid 30 gives Remaining 70; PaymentNow 50 plus a split 20 gives
    /// RemainingAfterPayment 0.
    /// </summary>
    public decimal RemainingAfterPayment => Remaining - TotalPaymentNow;

    /// <summary>
    /// Statuses omits Delivered unless the user may deliver orders; Initialize falls back to its
    /// first entry.
    /// </summary>
    public UpdateStatusViewModel(Func<IUnitOfWork> unitOfWorkFactory, IOrderService orders, IUserSession session,
        ISettingsService settings, IReceiptPrintService receiptPrinter, IWhatsAppService whatsApp,
        INotificationService notifications, IDialogService dialogs, IDeviceModelService deviceModels)
    {
        _deviceModels = deviceModels;
        _dialogs = dialogs;
        _notifications = notifications;
        _unitOfWorkFactory = unitOfWorkFactory;
        _orders = orders;
        _session = session;
        _settings = settings;
        _receiptPrinter = receiptPrinter;
        _whatsApp = whatsApp;
        Statuses = Enum.GetValues<DeviceStatus>()
            .Where(s => s != DeviceStatus.Delivered || session.Can(u => u.CanDeliverOrder))
            .ToList();
    }

    /// <summary>
    /// Order matters: lines are cleared and Paid and FinalCost are loaded before SelectedStatus is
    /// set, so a rejection sets FinalCost to the loaded Paid. A preset status the user may not
    /// choose falls back to the first allowed one. The loads are started without awaiting and fill
    /// their collections later.
    /// </summary>
    public void Initialize(DeviceOrder order, DeviceStatus? presetStatus)
    {
        _deviceId = order.Id;
        _discount = order.Discount;
        AddedLines.Clear();
        Images.Clear();
        Technicians.Clear();
        IsWarrantyClaim = order.IsWarrantyClaim;
        _order = order;
        _partsCost = order.PartsCost;
        ShowAllCatalog = false;
        OrderSummary = $"أمر رقم {order.Id}  •  {order.CustomerName}  •  {order.DeviceName}";
        LockType = order.EffectiveLockType;
        LockValue = order.LockDisplay;
        TechnicalReport = order.TechnicalNotes ?? string.Empty;
        Paid = order.Paid;
        FinalCost = order.Total;
        WarrantyDays = order.WarrantyDays;
        SendWhatsApp = CanSendWhatsApp;
        var status = presetStatus ?? order.Status;
        // Setting the status fires OnSelectedStatusChanged. For Cancelled or CustomerRejected, that
        // handler overwrites the FinalCost loaded above.
        SelectedStatus = Statuses.Contains(status) ? status : Statuses[0];
        // Setting a property to its current value raises no change handler, so the payment is
        // suggested explicitly to match the freshly loaded cost.
        SuggestPayment();
        _ = LoadImagesAsync();
        _ = LoadCatalogAsync();
        _ = LoadTechniciansAsync(order.TechnicianId);
    }

    /// <summary>
    /// The assigned technician is included even if inactive. The placeholder with a null id goes
    /// first, so Technicians[0] means unassigned. Commission earners are listed first, then by
    /// name. Without an assignment, the current user is preselected only if they earn commission.
    /// </summary>
    private async Task LoadTechniciansAsync(int? technicianId)
    {
        try
        {
            await using var unitOfWork = _unitOfWorkFactory();
            var users = await unitOfWork.Users.FindAsync(u => u.IsActive || u.Id == technicianId);
            Technicians.Add(new TechnicianOption(null, "غير محدد"));
            foreach (var user in users.OrderByDescending(u => u.HasCommission).ThenBy(u => u.Name))
                Technicians.Add(new TechnicianOption(user.Id, user.HasCommission ? user.Name + "  (" + user.CommissionLabel + ")" : user.Name));

            var current = _session.CurrentUser;
            var preferred = technicianId ?? (current is { HasCommission: true } ? current.Id : null);
            SelectedTechnician = Technicians.FirstOrDefault(t => t.Id == preferred) ?? Technicians[0];
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Payments are sent only on delivery. The first part is always included, even at zero; the
    /// second only in split mode with a positive amount.
    /// </summary>
    private IReadOnlyList<PaymentPart> BuildPayments()
    {
        if (!IsDelivery) return [];
        var parts = new List<PaymentPart> { new(PaymentNow, SelectedPaymentMethod) };
        if (IsSplitPayment && SecondPaymentAmount > 0m)
            parts.Add(new PaymentPart(SecondPaymentAmount, SecondPaymentMethod));
        return parts;
    }

    [RelayCommand]
    private void ShowImages()
    {
        if (_order is not null) _dialogs.ShowImageGallery(_order);
    }

    /// <summary>
    /// HasImages is set after every image is added, so it stays false if loading fails partway or
    /// finds none.
    /// </summary>
    private async Task LoadImagesAsync()
    {
        try
        {
            await using var unitOfWork = _unitOfWorkFactory();
            var deviceId = _deviceId;
            var images = await unitOfWork.Images.FindAsync(i => i.DeviceId == deviceId);
            foreach (var image in images)
                Images.Add(image.Content);
            HasImages = Images.Count > 0;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Checks permissions before anything else. Refunding a cancellation also needs delivery
    /// permission. Restocking is asked only when stock lines exist. A null external-parts answer
    /// means the user backed out, so saving stops with no error. The additional fault is appended
    /// to the report on a new line, skipping an empty report. Rejections send no added lines.
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        ErrorMessage = PermissionError();
        if (ErrorMessage is not null) return;
        var restockParts = false;
        ExternalPartsDisposition? externalParts = null;
        // Captured before the dialogs and awaits so the request uses the cost shown when saving
        // began.
        var finalTotal = FinalCost;
        if (IsCancellation || IsRejection)
        {
            if (IsCancellation && RefundCustomer && Paid > 0m && !_session.Can(u => u.CanDeliverOrder))
            {
                ErrorMessage = "إرجاع المبلغ للعميل يتطلب صلاحية التسليم واستلام الحساب";
                return;
            }
            if (_stockLineCount > 0)
                restockParts = _dialogs.Confirm("هل تريد إرجاع القطع المصروفة لهذا الجهاز إلى المخزن؟",
                    IsRejection ? "رفض العميل الصيانة" : "تعذر الإصلاح");
            if (_externalParts.Count > 0)
            {
                externalParts = _dialogs.AskExternalPartsDisposition(_externalParts);
                if (externalParts is null) return;
            }
        }
        var combinedReport = TechnicalReport?.Trim() ?? string.Empty;
        if (IsAdditionalFault)
        {
            if (string.IsNullOrWhiteSpace(AdditionalFault))
            {
                ErrorMessage = "اكتب العطل الإضافي الذي اكتشفته ليصل للعميل";
                return;
            }
            combinedReport = string.Join("\n", new[] { combinedReport, $"عطل إضافي: {AdditionalFault.Trim()}" }
                .Where(t => t.Length > 0));
        }

        IsBusy = true;
        try
        {
            var updated = await _orders.UpdateStatusAsync(new StatusUpdateRequest
            {
                DeviceId = _deviceId,
                NewStatus = SelectedStatus,
                TechnicalNotes = string.IsNullOrWhiteSpace(combinedReport) ? null : combinedReport,
                FinalTotal = finalTotal,
                Payments = IsCancellation ? [] : BuildPayments(),
                AddedLines = IsRejection ? [] : [.. AddedLines.Select(l => l.ToInput())],
                RestockParts = restockParts,
                ExternalParts = externalParts,
                RefundCustomer = IsCancellation && RefundCustomer && Paid > 0m,
                TechnicianId = SelectedTechnician?.Id,
                WarrantyDays = WarrantyDays,
                AllowRemainingOnDelivery = AllowRemaining
            }, _session.UserName);
            // Runs only after the service call succeeds; its own failures are swallowed, so the
            // dialog still notifies and closes.
            await RunPostSaveActionsAsync(updated);
            _notifications.Show($"تم تحديث أمر الصيانة رقم {updated.Id}",
                $"{updated.CustomerName} • {updated.Status.ToLabel()} • المتبقي {updated.Remaining:N0} د.ع");
            CloseRequested?.Invoke(this, true);
        }
        catch (BusinessRuleException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            ErrorMessage = "تعذر حفظ الحالة: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, false);

    /// <summary>
    /// Changing status is required for every save; delivery also requires the delivery permission.
    /// </summary>
    private string? PermissionError()
    {
        if (!_session.Can(u => u.CanChangeStatus)) return "لا تملك صلاحية تغيير حالة الجهاز";
        if (IsDelivery && !_session.Can(u => u.CanDeliverOrder)) return "لا تملك صلاحية تسليم الجهاز";
        return null;
    }

    /// <summary>
    /// On delivery, proposes the full remaining amount, floored at zero: FinalCost 100 and Paid 120
    /// give 0. Any other status proposes 0. It overwrites whatever the user typed.
    /// </summary>
    private void SuggestPayment() => PaymentNow = IsDelivery ? Math.Max(0m, Remaining) : 0m;

    /// <summary>
    /// The dependent properties are computed and carry no attributes, so each is raised here. Lines
    /// are removed through a ToList copy because RemovePart changes AddedLines while iterating. A
    /// rejection sets FinalCost to Paid, so nothing remains owed. A cancellation sets it to zero
    /// and turns the refund option back on.
    /// </summary>
    partial void OnSelectedStatusChanged(DeviceStatus value)
    {
        OnPropertyChanged(nameof(IsRejection));
        OnPropertyChanged(nameof(IsCancellation));
        OnPropertyChanged(nameof(CanReportAdditionalFault));
        // The additional-fault mode only applies to AwaitingApproval. Leaving that status drops the
        // fault text.
        if (value != DeviceStatus.AwaitingApproval && IsAdditionalFault) CancelAdditionalFault();
        OnPropertyChanged(nameof(ShowRefundOption));
        OnPropertyChanged(nameof(RefundLabel));
        OnPropertyChanged(nameof(IsQuote));
        OnPropertyChanged(nameof(CanAddParts));
        OnPropertyChanged(nameof(FinalCostHint));
        OnPropertyChanged(nameof(WhatsAppLabel));
        if (value == DeviceStatus.CustomerRejected)
        {
            foreach (var line in AddedLines.ToList()) RemovePart(line);
            FinalCost = Paid;
        }
        else if (value == DeviceStatus.Cancelled)
        {
            foreach (var line in AddedLines.ToList()) RemovePart(line);
            FinalCost = 0m;
            RefundCustomer = true;
        }
        else if (value == DeviceStatus.AwaitingApproval && CanSendWhatsApp)
        {
            SendWhatsApp = true;
        }
        SuggestPayment();
    }

    partial void OnFinalCostChanged(decimal value) => SuggestPayment();

    /// <summary>
    /// Turning split payment off zeroes the second amount and restores the full suggestion; turning
    /// it on changes nothing until an amount is entered.
    /// </summary>
    partial void OnIsSplitPaymentChanged(bool value)
    {
        if (!value)
        {
            SecondPaymentAmount = 0m;
            SuggestPayment();
        }
    }

    /// <summary>
    /// Fills the first payment with the rest: Remaining 100 and a second amount of 30 give
    /// PaymentNow 70; a second amount of 150 gives 0.
    /// </summary>
    partial void OnSecondPaymentAmountChanged(decimal value)
    {
        if (IsDelivery && IsSplitPayment)
            PaymentNow = Math.Max(0m, Remaining - value);
    }

    partial void OnShowAllCatalogChanged(bool value) => ApplyCatalogFilter();

    /// <summary>
    /// For AwaitingApproval, the order is re-read with details, falling back to the saved one if
    /// the read returns null. The warranty slip prints only on delivery with PrintWarranty set,
    /// using the detailed order and the current settings.
    /// </summary>
    private async Task RunPostSaveActionsAsync(DeviceOrder updated)
    {
        try
        {
            if (SendWhatsApp && CanSendWhatsApp)
            {
                // WhatsApp text needs the full model (lines for the approval estimate),
                // so re-read with details when the status message builder requires it.
                var messageOrder = updated;
                if (updated.Status == DeviceStatus.AwaitingApproval)
                {
                    await using var detailsContext = _unitOfWorkFactory();
                    messageOrder = await detailsContext.Devices.GetWithDetailsAsync(updated.Id) ?? updated;
                }
                // Not awaited, so the send result and any later failure are not observed here.
                _ = _whatsApp.SendAsync(messageOrder.CustomerPhone, BuildStatusMessage(messageOrder));
            }
            if (IsDelivery && PrintWarranty)
            {
                await using var detailsContext = _unitOfWorkFactory();
                var printable = await detailsContext.Devices.GetWithDetailsAsync(updated.Id) ?? updated;
                _receiptPrinter.PrintWarrantySlip(printable, await _settings.GetAsync());
            }
        }
        catch (Exception)
        {
            // Follow-up actions must not undo the saved status change.
        }
    }

    /// <summary>
    /// The guarded AdditionalFault arm must come before plain AwaitingApproval, or it would never
    /// match. Its template placeholder is replaced with the trimmed fault text. Statuses without a
    /// template get a built-in message naming the customer, the device and the status label.
    /// </summary>
    private string BuildStatusMessage(DeviceOrder order) => order.Status switch
    {
        DeviceStatus.AwaitingApproval when IsAdditionalFault =>
            _whatsApp.BuildMessage(WhatsAppTemplate.AdditionalFault, order).Replace("{AdditionalFault}", AdditionalFault.Trim()),
        DeviceStatus.AwaitingApproval => _whatsApp.BuildMessage(WhatsAppTemplate.ApprovalRequest, order),
        DeviceStatus.Repaired or DeviceStatus.Delivered => _whatsApp.BuildMessage(WhatsAppTemplate.RepairCompleted, order),
        DeviceStatus.Cancelled => _whatsApp.BuildMessage(WhatsAppTemplate.RepairFailed, order),
        _ => $"مرحباً {order.CustomerName}،\nحالة جهازكم ({order.DeviceName}) الآن: {order.Status.ToLabel()}"
    };
}
