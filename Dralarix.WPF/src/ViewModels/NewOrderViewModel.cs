/*
 * Runs the device intake screen. The customer's name and phone stay fixed while one device at a
 * time is filled in: model, lock, accessories, problem, parts and services, labor, discount and
 * photos. Each device moves into an in-memory cart, and all cart devices are then sent to the
 * order service as a single invoice. Catalog items, device models and quick problems are loaded
 * into full lists, then filtered again into the bound collections whenever the platform or model
 * choice changes. Generated change hooks keep the typed model, the selected model and the platform
 * in step, and they recompute the device and cart totals. After a successful save the screen
 * clears, links cloud tracking, starts printing and messaging in the background, and reloads its
 * lists.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;
using Dralarix.Data;
using Dralarix.WPF.Infrastructure;
using Dralarix.WPF.Navigation;

namespace Dralarix.WPF.ViewModels;

/// <summary>
/// شاشة استلام جهاز جديد مبنية على السلة: بيانات العميل ثابتة، تُملأ بطاقة
/// الجهاز ويُضاف للسلة (أو يُحفظ جهاز واحد مباشرة)، وتُكرر الدورة لأجهزة
/// إضافية ثم تُحفظ كلها في فاتورة واحدة بعملية ذرية.
/// </summary>
public partial class NewOrderViewModel : ObservableObject, IHotkeySave, INavigationAware
{
    // تحكّم في تحميل قاعدة تصل آلافًا
    private const int MaxCustomerSuggestions = 500;
    // تنبيه للعميل الجديد عند إدخال الرقم في الاستلام
    private static readonly TimeSpan PhoneLookupDelay = TimeSpan.FromMilliseconds(300);

    // أقل عدد أرقام يُعد رقم هاتف صالحاً
    private const int MinPhoneDigits = 7;

    // انتظار أقصى 15 ثانية لربط التتبع قبل متابعة الحفظ دونه
    private static readonly TimeSpan CloudTrackingWait = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Joins toggled accessories and problems, and joins saved order ids in messages. SplitList
    /// splits on its Arabic comma and trims the space, so joined text splits back into the same
    /// items.
    /// </summary>
    private const string ListSeparator = "، ";

    /// <summary>
    /// Each load creates and disposes its own unit of work through this factory with await using,
    /// rather than holding one open for the life of the screen.
    /// </summary>
    private readonly Func<IUnitOfWork> _unitOfWorkFactory;
    private readonly IOrderService _orders;
    private readonly IUserSession _session;
    private readonly ISettingsService _settings;
    private readonly IReceiptPrintService _receiptPrinter;
    private readonly IDeviceStickerPrintService _stickerPrinter;
    private readonly IWhatsAppService _whatsApp;
    private readonly ISnackbarService _snackbar;
    private readonly INotificationService _notifications;
    private readonly IDialogService _dialogs;
    private readonly IImageProcessor _imageProcessor;
    private readonly ICustomerService _customers;
    private readonly IDeviceModelService _deviceModels;
    private readonly ICloudTrackingService _tracking;
    // آخر نتيجة بحث، تمنع تنبيهاً قديماً من رقم تغيّر لاحقاً
    private int _phoneLookupVersion;
    /// <summary>
    /// True while DeviceModel or SelectedDeviceModel is being written from the other. This stops
    /// each one's change hook from writing back into the first and looping.
    /// </summary>
    private bool _isSyncingModel;

    // ===================== العميل =====================

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string _customerName = string.Empty;

    /// <summary>
    /// Choosing a suggestion copies its phone into CustomerPhone. That starts the phone lookup,
    /// which in turn fills in the name.
    /// </summary>
    [ObservableProperty]
    private CustomerInfo? _selectedCustomer;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string _customerPhone = string.Empty;

    /// <summary>
    /// Written only by LookupCustomerAsync and Clear. Null means no hint: the phone is too short,
    /// the lookup failed or the screen was cleared.
    /// </summary>
    [ObservableProperty]
    private string? _customerHint;

    // ===================== الجهاز =====================

    [ObservableProperty]
    private PlatformOption _selectedPlatformOption;

    /// <summary>
    /// Null when the previously chosen type no longer exists after a reload, or when the form is
    /// cleared.
    /// </summary>
    [ObservableProperty]
    private DeviceType? _selectedDeviceType;

    /// <summary>
    /// Null whenever the typed model text matches no model of the current platform. Its id narrows
    /// the catalog to compatible items in ApplyPlatformFilter.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CatalogHint))]
    private DeviceModel? _selectedDeviceModel;

    /// <summary>
    /// Free text typed by the user. A case-insensitive exact match against PlatformModels selects
    /// the matching DeviceModel.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddToCartCommand))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string _deviceModel = string.Empty;

    /// <summary>
    /// The three Is*Lock properties are radio-button views of this single value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNoLock), nameof(IsPasswordLock), nameof(IsPatternLock))]
    private DeviceLockType _deviceLockType;

    [ObservableProperty]
    private string _devicePassword = string.Empty;

    [ObservableProperty]
    private string _devicePattern = string.Empty;

    /// <summary>
    /// Comma-separated text built by ToggleAccessory. It can also be edited by hand, since
    /// SplitList reads it back.
    /// </summary>
    [ObservableProperty]
    private string _accessories = string.Empty;

    /// <summary>
    /// Built by AddProblem in the same separated form as Accessories. Together with DeviceModel it
    /// decides whether the form counts as complete.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddToCartCommand))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string _problem = string.Empty;

    [ObservableProperty]
    private string _notes = string.Empty;

    // ===================== القطع والخدمات =====================

    [ObservableProperty]
    private CatalogItem? _selectedCatalogItem;

    /// <summary>
    /// Clamped to at least 1 when the line is added, so zero or negative input still adds one unit.
    /// </summary>
    [ObservableProperty]
    private int _lineQuantity = 1;

    /// <summary>
    /// Prefilled from the chosen catalog item's warranty period by OnSelectedCatalogItemChanged.
    /// The user can overwrite it before adding the line.
    /// </summary>
    [ObservableProperty]
    private string _lineWarranty = string.Empty;

    [ObservableProperty]
    private string _manualWarranty = string.Empty;

    [ObservableProperty]
    private string _manualName = string.Empty;

    /// <summary>
    /// Cost and price of an external part not in the catalog. AddManualLine rejects negative
    /// values.
    /// </summary>
    [ObservableProperty]
    private decimal _manualCost;

    [ObservableProperty]
    private decimal _manualPrice;

    [ObservableProperty]
    private int _manualQuantity = 1;

    /// <summary>
    /// Labor charge for the device in the form. Every change recomputes DeviceTotal.
    /// </summary>
    [ObservableProperty]
    private decimal _laborCost;

    // ===================== الضمان =====================

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWarrantyClaim), nameof(WarrantyBanner))]
    private DeviceOrder? _warrantyOf;

    /// <summary>
    /// The original order handed over by navigation. It is held here until LoadAsync has filled
    /// DeviceTypes and Technicians, then consumed once by ApplyWarrantySeed.
    /// </summary>
    private DeviceOrder? _pendingWarrantySeed;

    /// <summary>
    /// Result of checking the original order's warranty against today's date. It is reset to null
    /// whenever WarrantyOf changes, and refilled asynchronously.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasWarrantyCheck), nameof(WarrantyIsValid), nameof(WarrantyIsExpired),
        nameof(WarrantyIsUnknown), nameof(HasPreviousLines), nameof(HasNoPreviousLines))]
    private WarrantyCheck? _warrantyCheck;

    /// <summary>
    /// When switched on, the device's lines, labor and discount are wiped so that only a diagnosis
    /// is recorded.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanPrice))]
    private bool _isDiagnosisOnly;

    /// <summary>
    /// Kept when the device form is cleared, so consecutive devices default to the same technician.
    /// </summary>
    [ObservableProperty]
    private TechnicianOption? _selectedTechnician;

    // ===================== المبالغ =====================

    [ObservableProperty]
    private decimal _discount;

    /// <summary>
    /// Sum of LineTotal over the form's lines. It is recomputed by RecalculateDevice and never
    /// edited directly.
    /// </summary>
    [ObservableProperty]
    private decimal _partsCost;

    /// <summary>
    /// Labor plus parts minus discount. For example, 20000 + 30000 − 5000 = 45000.
    /// </summary>
    [ObservableProperty]
    private decimal _deviceTotal;

    /// <summary>
    /// Sum of the cart devices' totals, recomputed whenever the cart collection changes.
    /// </summary>
    [ObservableProperty]
    private decimal _cartTotal;

    [ObservableProperty]
    private decimal _payment;

    [ObservableProperty]
    private PaymentMethod _paymentMethod;

    /// <summary>
    /// CartTotal minus Payment. For example, a 45000 cart with a 10000 payment leaves 35000.
    /// </summary>
    [ObservableProperty]
    private decimal _remaining;

    /// <summary>
    /// Disables the save and add-to-cart commands during loads and saves, so a second save cannot
    /// start mid-invoice.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [NotifyCanExecuteChangedFor(nameof(AddToCartCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>
    /// A counter rather than a flag. Each increment is a new value, so a repeated request for phone
    /// focus is still a property change.
    /// </summary>
    [ObservableProperty]
    private int _phoneFocusRequest;

    [ObservableProperty]
    private int _deviceFocusRequest;

    /// <summary>
    /// Builds the fixed platform choices and starts with "all". It then filters once, which fills
    /// the quick problems before any data loads, and subscribes to the cart so numbering and totals
    /// follow its changes.
    /// </summary>
    public NewOrderViewModel(
        Func<IUnitOfWork> unitOfWorkFactory, IOrderService orders, IUserSession session,
        ISettingsService settings, IReceiptPrintService receiptPrinter,
        IDeviceStickerPrintService stickerPrinter, IWhatsAppService whatsApp,
        ISnackbarService snackbar, INotificationService notifications,
        IDialogService dialogs, IImageProcessor imageProcessor, ICustomerService customers,
        IDeviceModelService deviceModels, ICloudTrackingService tracking)
    {
        _tracking = tracking;
        _deviceModels = deviceModels;
        _unitOfWorkFactory = unitOfWorkFactory;
        _orders = orders;
        _session = session;
        _settings = settings;
        _receiptPrinter = receiptPrinter;
        _stickerPrinter = stickerPrinter;
        _whatsApp = whatsApp;
        _snackbar = snackbar;
        _notifications = notifications;
        _dialogs = dialogs;
        _imageProcessor = imageProcessor;
        _customers = customers;
        // Index 0, "all", has a null platform and means no platform restriction. Later code falls
        // back to it when no other option fits.
        PlatformOptions =
        [
            new PlatformOption("الكل", null),
            new PlatformOption("Apple", DevicePlatform.iOS),
            new PlatformOption("Android", DevicePlatform.Android),
            new PlatformOption("أخرى (ويندوز / ماك)", DevicePlatform.Windows)
        ];
        // Assigns the backing field directly, so the platform change hook does not run before the
        // collections are ready. ApplyPlatformFilter is called explicitly instead.
        _selectedPlatformOption = PlatformOptions[0];
        ApplyPlatformFilter();
        // Every add, remove or clear of the cart renumbers the devices, refreshes the count and
        // summary, re-checks Save and recomputes the cart total.
        Cart.CollectionChanged += OnCartChanged;
    }

    // ===================== خيارات =====================

    public IReadOnlyList<string> WarrantyOptions { get; } = WarrantyPresets.All;

    /// <summary>
    /// Always starts with an "unspecified" entry with a null id after LoadAsync, followed by active
    /// users.
    /// </summary>
    public ObservableCollection<TechnicianOption> Technicians { get; } = [];

    public IReadOnlyList<PaymentMethod> PaymentMethods { get; } = Enum.GetValues<PaymentMethod>();

    public ObservableCollection<DeviceType> DeviceTypes { get; } = [];

    /// <summary>
    /// Recent customers, capped at MaxCustomerSuggestions, offered as suggestions for the phone and
    /// name fields.
    /// </summary>
    public ObservableCollection<CustomerInfo> Customers { get; } = [];

    public ObservableCollection<CatalogItem> Catalog { get; } = [];

    // قطع / خدمات سريعة شائعة تظهر كأزرار قبل البحث
    public ObservableCollection<CatalogItem> QuickServices { get; } = [];

    // منصات جهاز الاستلام المعروضة (الكل يعني عدم اشتراط منصة)
    public IReadOnlyList<PlatformOption> PlatformOptions { get; }

    // موديلات المنصة المعروضة فقط أثناء الكتابة (typeahead)
    public ObservableCollection<DeviceModel> PlatformModels { get; } = [];

    /// <summary>
    /// Every device model regardless of platform. PlatformModels is rebuilt from it whenever the
    /// platform changes.
    /// </summary>
    private List<DeviceModel> _allModels = [];

    // تلميح الكتالوج: المنصة المختارة + الموديل إن وُجد تطابق
    public string CatalogHint
    {
        // Prefers the most specific text. A matched model names it; otherwise a concrete platform
        // names that platform; otherwise the user is asked to choose both.
        get
        {
            if (SelectedDeviceModel is { } model)
                return $"قطع وخدمات متوافقة مع {model.ModelName}";
            if (SelectedPlatformOption?.Platform is not null)
                return $"قطع وخدمات {SelectedPlatformOption.Title}؛ اختر الموديل لتضييقها على المتوافق معه";
            return "اختر النظام والموديل لعرض القطع المتوافقة فقط";
        }
    }

    /// <summary>
    /// Inventory items and services merged and sorted by name. Catalog and QuickServices are
    /// filtered views of it.
    /// </summary>
    private List<CatalogItem> _allCatalog = [];

    /// <summary>
    /// Lines of the device currently in the form. Each line's PropertyChanged is hooked while it is
    /// here and unhooked once it moves to the cart.
    /// </summary>
    public ObservableCollection<OrderLine> Lines { get; } = [];

    public ObservableCollection<byte[]> Images { get; } = [];

    /// <summary>
    /// Devices already accepted into the invoice. Their order matches the order of devices returned
    /// after saving.
    /// </summary>
    public ObservableCollection<CartDevice> Cart { get; } = [];

    public IReadOnlyList<string> AccessoryOptions { get; } =
        ["بدون ملحقات", "شاحن", "جراب", "بطاقة ذاكرة", "شريحة"];

    public ObservableCollection<string> CommonProblems { get; } = [];

    /// <summary>
    /// Platform All shows a problem for every platform. Other entries show only where
    /// IsAvailableFor accepts the chosen platform.
    /// </summary>
    private static readonly QuickProblem[] AllProblems =
    [
        new QuickProblem("شاشة مكسورة", DevicePlatform.All),
        new QuickProblem("بطارية", DevicePlatform.All),
        new QuickProblem("لا يشحن", DevicePlatform.All),
        new QuickProblem("سوفت وير", DevicePlatform.All),
        new QuickProblem("ساقط بالماء", DevicePlatform.All),
        new QuickProblem("ريستارت", DevicePlatform.All),
        new QuickProblem("لا يعمل", DevicePlatform.All),
        new QuickProblem("قفل FRP / حساب جوجل", DevicePlatform.Android),
        new QuickProblem("تفليش روم", DevicePlatform.Android),
        new QuickProblem("قفل iCloud", DevicePlatform.iOS),
        new QuickProblem("Face ID لا يعمل", DevicePlatform.iOS),
        new QuickProblem("تحديث / استعادة iOS", DevicePlatform.iOS),
        new QuickProblem("تثبيت ويندوز", DevicePlatform.Windows),
        new QuickProblem("بطء وتعليق", DevicePlatform.Windows),
        new QuickProblem("تحديث macOS", DevicePlatform.Mac)
    ];

    // ===================== القفل =====================

    public bool IsNoLock
    {
        // The setters only act on true. When WPF unchecks the other radio buttons it writes false,
        // which leaves the chosen lock type unchanged.
        get => DeviceLockType == DeviceLockType.None;
        set
        {
            if (value) DeviceLockType = DeviceLockType.None;
        }
    }

    public bool IsPasswordLock
    {
        get => DeviceLockType == DeviceLockType.Password;
        set
        {
            if (value) DeviceLockType = DeviceLockType.Password;
        }
    }

    public bool IsPatternLock
    {
        get => DeviceLockType == DeviceLockType.Pattern;
        set
        {
            if (value) DeviceLockType = DeviceLockType.Pattern;
        }
    }

    /// <summary>
    /// The password is trimmed but the pattern is taken exactly as drawn. No lock yields an empty
    /// string.
    /// </summary>
    private string CurrentLockValue => DeviceLockType switch
    {
        DeviceLockType.Password => DevicePassword.Trim(),
        DeviceLockType.Pattern => DevicePattern,
        _ => string.Empty
    };

    // ===================== الضمان =====================

    public bool HasWarrantyCheck => WarrantyCheck is not null;

    /// <summary>
    /// IsValid is three-state: true means valid, false means expired and null means unknown. With
    /// no check loaded, all three flags are false.
    /// </summary>
    public bool WarrantyIsValid => WarrantyCheck?.IsValid == true;

    public bool WarrantyIsExpired => WarrantyCheck?.IsValid == false;

    public bool WarrantyIsUnknown => WarrantyCheck is { IsValid: null };

    /// <summary>
    /// Both line flags are false when there is no check or its Lines is null, so neither message
    /// shows in that case.
    /// </summary>
    public bool HasPreviousLines => WarrantyCheck?.Lines is { Count: > 0 };

    public bool HasNoPreviousLines => WarrantyCheck?.Lines is { Count: 0 };

    /// <summary>
    /// Loads the original order in a fresh unit of work. The result is discarded if WarrantyOf has
    /// since moved to another order, so a slow load cannot overwrite a newer selection. Any failure
    /// only shows a snackbar.
    /// </summary>
    private async Task LoadWarrantyCheckAsync(int originalId)
    {
        try
        {
            await using var unitOfWork = _unitOfWorkFactory();
            var original = await unitOfWork.Devices.GetWithDetailsAsync(originalId);
            // يُتجاهل الناتج إن تغيّر الأمر المكفول أثناء التحميل
            if (original is not null && WarrantyOf?.Id == originalId)
                WarrantyCheck = WarrantyCheck.For(original, DateTime.Today);
        }
        catch (Exception ex)
        {
            _snackbar.Show($"تعذر تحميل تفاصيل الصيانة السابقة: {ex.Message}");
        }
    }

    public bool IsWarrantyClaim => WarrantyOf is not null;

    public string WarrantyBanner
    {
        get
        {
            // With an invoice and a warranty summary, the result reads as the order number, then
            // "(فاتورة <invoice id>)", then "• الضمان: <summary>", and ends with the zero-cost
            // note. Each part is omitted when its value is absent.
            if (WarrantyOf is null) return string.Empty;
            var invoice = WarrantyOf.InvoiceId is { } invoiceId ? $" (فاتورة {invoiceId})" : string.Empty;
            var warranty = string.IsNullOrWhiteSpace(WarrantyOf.WarrantySummary)
                ? string.Empty
                : " • الضمان: " + WarrantyOf.WarrantySummary;
            return $"صيانة ضمان للأمر رقم {WarrantyOf.Id}" + invoice + warranty
                   + " — التكلفة 0 وبلا عمولة للفني افتراضياً";
        }
    }

    /// <summary>
    /// Inverse of IsDiagnosisOnly, used to disable pricing inputs.
    /// </summary>
    public bool CanPrice => !IsDiagnosisOnly;

    /// <summary>
    /// Only stores the order. The form is filled later, after LoadAsync has its lists, because type
    /// and technician are looked up in them.
    /// </summary>
    public void OnNavigatedTo(object? parameter)
    {
        if (parameter is DeviceOrder original)
            _pendingWarrantySeed = original;
    }

    [RelayCommand]
    private void CancelWarranty() => WarrantyOf = null;

    /// <summary>
    /// يملأ النموذج من الأمر الأصلي عند فتح الشاشة لصيانة ضمان، مرة واحدة بعد تحميل القوائم.
    /// </summary>
    private void ApplyWarrantySeed()
    {
        // The seed is cleared before use, so a later reload does not apply it again.
        var original = _pendingWarrantySeed;
        if (original is null) return;
        _pendingWarrantySeed = null;

        // Any partly filled device or existing cart is discarded, so the warranty claim starts a
        // fresh invoice for the original customer.
        if (!IsDeviceFormEmpty() || Cart.Count > 0) Clear();

        CustomerPhone = original.CustomerPhone ?? string.Empty;
        CustomerName = original.CustomerName ?? string.Empty;
        SelectedDeviceType = DeviceTypes.FirstOrDefault(t => t.Id == original.DeviceTypeId);
        DeviceModel = original.DeviceName ?? string.Empty;
        DeviceLockType = original.EffectiveLockType;
        // The lock value is copied into whichever field matches the lock type, and the other field
        // is emptied.
        DevicePassword = original.EffectiveLockType == DeviceLockType.Password ? original.LockDisplay : string.Empty;
        DevicePattern = original.EffectiveLockType == DeviceLockType.Pattern ? original.LockDisplay : string.Empty;
        Notes = $"إرجاع ضمان للأمر رقم {original.Id}";
        LaborCost = 0;
        Discount = 0;
        // Keeps the current technician when the original technician is not among active users.
        SelectedTechnician = Technicians.FirstOrDefault(t => t.Id == original.TechnicianId) ?? SelectedTechnician;
        WarrantyOf = original;
        DeviceFocusRequest++;
    }

    // ===================== السلة =====================

    public bool CanSendWhatsApp => _session.Can(u => u.CanSendWhatsApp);

    public int CartCount => Cart.Count;

    /// <summary>
    /// Arabic counting forms: 0 gives empty, 1 and 2 have their own words, and any larger count
    /// such as 5 becomes "5 أجهزة في الفاتورة".
    /// </summary>
    public string CartSummary => Cart.Count switch
    {
        0 => "السلة فارغة",
        1 => "جهاز واحد في الفاتورة",
        2 => "جهازان في الفاتورة",
        var count => $"{count} أجهزة في الفاتورة"
    };

    /// <summary>
    /// Runs save when allowed; otherwise it tells the user why the hotkey did nothing instead of
    /// ignoring it.
    /// </summary>
    public void SaveFromHotkey()
    {
        if (SaveCommand.CanExecute(null))
        {
            SaveCommand.Execute(null);
            return;
        }

        // SaveBlockedReason checks the same conditions as CanSave, in the order customer, then
        // devices, then busy.
        _snackbar.Show(SaveBlockedReason());
    }

    /// <summary>
    /// العطل حسب منصة الجهاز: يُخفى العطل الذي لا يلائم المنصة
    /// المختارة (مثلاً FRP لا يظهر مع جهاز ويندوز أو آيفون).
    /// </summary>
    private void ApplyPlatformFilter()
    {
        // Besides problems, this also narrows Catalog and QuickServices by platform and by the
        // selected model's id. A null platform or model id leaves that criterion unrestricted, as
        // decided by IsAvailableFor and FitsModel.
        var platform = SelectedPlatformOption?.Platform;
        var modelId = SelectedDeviceModel?.Id;
        var visibleCatalog = _allCatalog
            .Where(c => c.Platform.IsAvailableFor(platform) && c.FitsModel(modelId))
            .ToList();
        Reset(Catalog, visibleCatalog);
        Reset(QuickServices, visibleCatalog.Where(c => c.IsService));
        Reset(CommonProblems, AllProblems.Where(p => p.Platform.IsAvailableFor(platform)).Select(p => p.Text));
        // A selection hidden by the new filter is dropped, so AddLine cannot add an item the user
        // can no longer see.
        if (SelectedCatalogItem is not null && !Catalog.Contains(SelectedCatalogItem))
            SelectedCatalogItem = null;
    }

    // زر واحد يضيف الخدمة المختارة فوراً بكمية 1.
    [RelayCommand]
    private void AddQuickService(CatalogItem? service)
    {
        // Setting the selection first fills LineWarranty from the service's own warranty period,
        // and AddLine then uses it.
        if (service is null) return;
        SelectedCatalogItem = service;
        LineQuantity = 1;
        AddLine();
    }

    [RelayCommand]
    private void AddLine()
    {
        var item = SelectedCatalogItem;
        if (item is null)
        {
            _snackbar.Show("اختر قطعة أو خدمة أولاً");
            return;
        }

        // Quantity is merged with any existing line for the same item. For example, 2 already in
        // the form plus 3 gives 5, which is checked against stock left after other cart devices'
        // reservations.
        var qty = Math.Max(1, LineQuantity);
        var existing = Lines.FirstOrDefault(l => l.Item == item);
        var wanted = qty + (existing?.Quantity ?? 0);
        if (!item.IsService && wanted > AvailableFor(item))
        {
            _snackbar.Show(StockMessage(item));
            return;
        }

        // A repeated item updates the existing line instead of adding a second row. Its warranty
        // is replaced only when new warranty text was entered.
        if (existing is not null)
        {
            existing.Quantity = wanted;
            if (!string.IsNullOrWhiteSpace(LineWarranty)) existing.WarrantyText = LineWarranty.Trim();
        }
        else AddFormLine(new OrderLine(item, qty, LineWarranty));
        // The line inputs are reset so the next pick starts from quantity 1 with no warranty text.
        SelectedCatalogItem = null;
        LineQuantity = 1;
        LineWarranty = string.Empty;
    }

    [RelayCommand]
    private void AddManualLine()
    {
        // Blank names and negative amounts are rejected before any line is created.
        var name = ManualName.Trim();
        if (name.Length == 0)
        {
            _snackbar.Show("اكتب اسم القطعة الخارجية");
            return;
        }
        if (ManualPrice < 0 || ManualCost < 0)
        {
            _snackbar.Show("التكلفة والسعر لا يمكن أن يكونا سالبين");
            return;
        }

        // External items have no inventory id, a stock of 0 and IsExternal set. AddLine's stock
        // check does not apply here.
        var item = new CatalogItem(null, name, IsService: false, ManualPrice, ManualCost, 0, IsExternal: true);
        AddFormLine(new OrderLine(item, Math.Max(1, ManualQuantity), ManualWarranty));
        ManualName = string.Empty;
        ManualCost = 0;
        ManualPrice = 0;
        ManualQuantity = 1;
        ManualWarranty = string.Empty;
    }

    [RelayCommand]
    private void RemoveLine(OrderLine? line)
    {
        if (line is null) return;
        // The handler is unhooked before removal, so later edits to the removed line no longer
        // recompute this form's totals.
        line.PropertyChanged -= OnLineChanged;
        Lines.Remove(line);
        RecalculateDevice();
    }

    [RelayCommand]
    private void ToggleAccessory(string option)
    {
        // Toggles a value. For example, "شاحن، جراب" toggled with "شاحن" becomes "جراب", and
        // toggled with "شريحة" becomes "شاحن، جراب، شريحة".
        var list = SplitList(Accessories);
        if (!list.Remove(option)) list.Add(option);
        Accessories = string.Join(ListSeparator, list);
    }

    [RelayCommand]
    private void AddProblem(string problem)
    {
        var list = SplitList(Problem);
        if (!list.Remove(problem)) list.Add(problem);
        Problem = string.Join(ListSeparator, list);
    }

    // ===================== صور حالة الجهاز =====================
    // تُجهَّز عند الإضافة عبر IImageProcessor وتُحفظ مع الجهاز.

    private bool CanAddImages() => Images.Count < DeviceImage.MaxPerDevice;

    [RelayCommand(CanExecute = nameof(CanAddImages))]
    private void AddImages()
    {
        // Stops at the per-device limit even in the middle of a multi-file selection. Files that
        // fail with the listed read or format errors are skipped with a message, while other
        // exceptions are not caught here.
        foreach (var path in _dialogs.PickOpenFiles("اختيار صور حالة الجهاز", "الصور|*.jpg;*.jpeg;*.png;*.bmp;*.webp"))
        {
            if (!CanAddImages())
            {
                _snackbar.Show("يمكن إرفاق 6 صور كحد أقصى");
                break;
            }

            try
            {
                Images.Add(_imageProcessor.PrepareForStorage(path));
            }
            catch (Exception ex) when (ex is NotSupportedException or IOException
                                           or UnauthorizedAccessException or ArgumentException)
            {
                _snackbar.Show($"تعذر قراءة الصورة: {Path.GetFileName(path)}");
            }
        }

        // Re-evaluated once after the loop, so the add button disables when the limit is reached.
        AddImagesCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void RemoveImage(byte[]? image)
    {
        // Only a successful removal re-enables adding images.
        if (image is not null && Images.Remove(image))
            AddImagesCommand.NotifyCanExecuteChanged();
    }

    // ===================== العميل =====================

    private async Task LookupCustomerAsync(string phone)
    {
        // Every phone change bumps the version, including phones too short to look up. Any lookup
        // still pending for an older value therefore drops its result.
        var version = ++_phoneLookupVersion;
        if (Customer.NormalizePhone(phone).Length < MinPhoneDigits)
        {
            CustomerHint = null;
            return;
        }

        try
        {
            // تأخير صغير يمنع استعلامات متتالية أثناء الكتابة.
            await Task.Delay(PhoneLookupDelay);
            // Checked after the delay and again after the query. For example, typing a seventh and
            // then an eighth digit within the delay starts two lookups, and only the second one
            // writes the hint.
            if (version != _phoneLookupVersion) return;
            var result = await _customers.FindByPhoneAsync(phone);
            if (version != _phoneLookupVersion) return;
            if (result is null)
            {
                CustomerHint = "عميل جديد: سيُحفظ في سجل العملاء عند حفظ الفاتورة";
                return;
            }

            // A known customer's stored name overwrites whatever name was typed.
            CustomerName = result.Customer.Name;
            CustomerHint = result.OrdersCount > 0
                ? $"عميل مسجل • له {result.OrdersCount} أمر صيانة سابق"
                : "عميل مسجل";
        }
        catch (Exception)
        {
            CustomerHint = null;
        }
    }

    // اختبار زر الواتساب
    [RelayCommand]
    private void TestWhatsApp()
    {
        // The send is started without awaiting it, so the snackbar appears immediately.
        _whatsApp.SendAsync(CustomerPhone, $"مرحباً {CustomerName}".Trim());
        _snackbar.Show("جارٍ إرسال رسالة تجريبية في الخلفية");
    }

    // ===================== إدارة الموديلات =====================

    /// <summary>يطابق نص الموديل المكتوب مع موديلات المنصة المعروضة.</summary>
    private void SyncModelFromText()
    {
        // Empty text clears the selection. Otherwise only an exact case-insensitive name within
        // the platform's models counts; partial text selects nothing.
        var typed = DeviceModel.Trim();
        var match = typed.Length == 0 ? null
            : PlatformModels.FirstOrDefault(m => string.Equals(m.ModelName, typed, StringComparison.OrdinalIgnoreCase));
        // Skipping an unchanged selection avoids running the model change hook and refiltering the
        // catalog on every keystroke.
        if (ReferenceEquals(match, SelectedDeviceModel)) return;
        _isSyncingModel = true;
        SelectedDeviceModel = match;
        _isSyncingModel = false;
    }

    /// <summary>
    /// هل ينتمي الموديل إلى باقة المنصة؟ الباقة «windows» تشمل الماك.
    /// «الكل» لا يمنع أي موديل.
    /// </summary>
    private static bool BelongsTo(DeviceModel model, PlatformOption option)
    {
        // The "all" option, or a null option, accepts any model. The Windows option also accepts
        // Mac models, so Mac models are listed under it.
        if (option?.Platform is not { } platform) return true;
        return model.Platform == platform
               || (platform == DevicePlatform.Windows && model.Platform == DevicePlatform.Mac);
    }

    /// <summary>
    /// أثناء الكتابة تظهر موديلات المنصة المختارة فقط (typeahead).
    /// </summary>
    private void RefreshPlatformModels()
    {
        // Models are sorted by name for the typeahead.
        var filtered = _allModels
            .Where(m => BelongsTo(m, SelectedPlatformOption))
            .OrderBy(m => m.ModelName)
            .ToList();
        // The bound list is rebuilt only when its contents differ, so an unchanged list is not
        // cleared under the typeahead.
        if (!filtered.SequenceEqual(PlatformModels))
            Reset(PlatformModels, filtered);
    }

    // يُعاد تحميل الموديلات بعد إدارة الموديلات ليظهر الجديد فوراً في المنصة.
    [RelayCommand]
    private async Task ManageModelsAsync()
    {
        // Models are reloaded only when the manager dialog reports a change. The typed text is
        // then matched again, so a newly added model can become selected at once.
        if (!_dialogs.ShowDeviceModelsManager(SelectedPlatformOption?.Platform)) return;
        try
        {
            _allModels = [.. await _deviceModels.GetAllAsync()];
            RefreshPlatformModels();
            SyncModelFromText();
        }
        catch (Exception ex)
        {
            _snackbar.Show($"تعذر تحديث الموديلات: {ex.Message}");
        }
    }

    // ===================== أصناف وعمولة وتحميل =====================

    [RelayCommand]
    private async Task LoadAsync()
    {
        // Loads device types, recent customers, inventory, services, compatibility, models and
        // active users. It then rebuilds every bound list, keeping the previously selected type
        // and technician by id where they still exist.
        IsBusy = true;
        try
        {
            await using var unitOfWork = _unitOfWorkFactory();
            var types = await unitOfWork.DeviceTypes.GetAllAsync();
            var customerEntities = await _customers.GetRecentAsync(MaxCustomerSuggestions);
            var customers = customerEntities.Select(c => new CustomerInfo(c.Name, c.Phone));
            var items = await unitOfWork.Inventory.GetAllAsync();
            var services = await unitOfWork.Services.GetAllAsync();
            var compatibility = await _deviceModels.GetCompatibilityAsync();
            var models = await _deviceModels.GetAllAsync();

            var selectedTypeId = SelectedDeviceType?.Id;
            // Types listed as retired in DbInitializer are hidden from the intake list.
            Reset(DeviceTypes, types.Where(t => !DbInitializer.RetiredDeviceTypes.Contains(t.Name)).OrderBy(t => t.Name));
            SelectedDeviceType = DeviceTypes.FirstOrDefault(t => t.Id == selectedTypeId);

            Reset(Customers, customers);
            // الكل يُحمَّل (typeahead يعرض حسب المنصة المختارة فقط)
            _allModels = [.. models];

            // Inventory items carry their compatibility, platform and warranty period. Services
            // get no inventory id and a stock of 0, and are always marked as services.
            _allCatalog =
            [
                .. items.Select(i => new CatalogItem(
                    i.Id, i.ItemName, i.IsService, i.SellingPrice, i.PurchasePrice, i.Quantity,
                    IsExternal: false, i.Platform, compatibility.GetValueOrDefault(i.Id), i.WarrantyPeriod)),
                .. services.Select(s => new CatalogItem(null, s.ServiceName, IsService: true, s.Price, s.Cost, 0,
                    IsExternal: false, s.Platform))
            ];
            _allCatalog = [.. _allCatalog.OrderBy(c => c.Name)];

            // The order matters here. Models are refreshed before matching the typed text, and
            // matching runs before filtering, so the filter uses the newly resolved model id.
            RefreshPlatformModels();
            SyncModelFromText();
            ApplyPlatformFilter();

            var selectedTechnicianId = SelectedTechnician?.Id;
            var users = await unitOfWork.Users.FindAsync(u => u.IsActive);
            Reset(Technicians,
            [
                new TechnicianOption(null, "غير محدد"),
                .. users.OrderByDescending(u => u.HasCommission).ThenBy(u => u.Name)
                    .Select(u => new TechnicianOption(u.Id, u.Name))
            ]);
            // Falls back to the "unspecified" entry at index 0 when the previous technician is
            // gone or none was chosen.
            SelectedTechnician = Technicians.FirstOrDefault(t => t.Id == selectedTechnicianId) ?? Technicians[0];

            // بيانات صيانة الضمان المنتظرة تُطبَّق مرة واحدة بعد تحميل القوائم.
            ApplyWarrantySeed();
        }
        catch (Exception ex)
        {
            _snackbar.Show($"تعذر تحميل بيانات الشاشة: {ex.Message}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ===================== نموذج الجهاز والسلة =====================

    private bool IsDeviceFormComplete() =>
        !string.IsNullOrWhiteSpace(DeviceModel) && !string.IsNullOrWhiteSpace(Problem);

    /// <summary>
    /// The form counts as empty only when model, problem, lines, images and labor are all blank.
    /// Accessories, notes and lock settings alone do not count as content.
    /// </summary>
    private bool IsDeviceFormEmpty() =>
        string.IsNullOrWhiteSpace(DeviceModel) && string.IsNullOrWhiteSpace(Problem)
        && Lines.Count == 0 && Images.Count == 0 && LaborCost == 0;

    /// <summary>
    /// The form must have both model and problem. Deeper validation happens in TryAddDeviceToCart.
    /// </summary>
    private bool CanAddToCart() => !IsBusy && IsDeviceFormComplete();

    [RelayCommand(CanExecute = nameof(CanAddToCart))]
    private void AddToCart()
    {
        // Cart[^1] is the device just appended by TryAddDeviceToCart.
        if (TryAddDeviceToCart())
            _snackbar.Show($"أُضيف {Cart[^1].Model} إلى الفاتورة");
    }

    [RelayCommand]
    private void EditCartDevice(CartDevice? device)
    {
        // Refused while the form holds another device, so that device's entries are not
        // overwritten.
        if (device is null) return;
        if (!IsDeviceFormEmpty())
        {
            _snackbar.Show("أضف الجهاز الحالي إلى الفاتورة أو فرّغ نموذج الجهاز أولاً");
            return;
        }

        Cart.Remove(device);
        SelectedPlatformOption = device.Platform ?? PlatformOptions[0];
        SelectedDeviceType = DeviceTypes.FirstOrDefault(t => t.Id == device.DeviceType?.Id);
        SelectedTechnician = Technicians.FirstOrDefault(t => t.Id == device.Technician?.Id) ?? Technicians.FirstOrDefault();
        // WarrantyOf and IsDiagnosisOnly are restored before labor, discount and lines. Turning
        // diagnosis on clears those fields, and warranty mode zeroes part prices as lines are
        // added, so this order keeps the restored values intact.
        WarrantyOf = device.WarrantyOf;
        IsDiagnosisOnly = device.IsDiagnosisOnly;
        DeviceModel = device.Model;
        DeviceLockType = device.LockType;
        DevicePassword = device.LockType == DeviceLockType.Password ? device.LockValue ?? string.Empty : string.Empty;
        DevicePattern = device.LockType == DeviceLockType.Pattern ? device.LockValue ?? string.Empty : string.Empty;
        Accessories = device.Accessories ?? string.Empty;
        Problem = device.Problem;
        Notes = device.Notes ?? string.Empty;
        LaborCost = device.LaborCost;
        Discount = device.Discount;
        // AddFormLine hooks each line again and recomputes the device totals.
        foreach (var line in device.Lines) AddFormLine(line);
        foreach (var image in device.Images) Images.Add(image);
        AddImagesCommand.NotifyCanExecuteChanged();
        DeviceFocusRequest++;
    }

    [RelayCommand]
    private void RemoveCartDevice(CartDevice? device)
    {
        if (device is not null) Cart.Remove(device);
    }

    [RelayCommand]
    private void ClearDeviceForm()
    {
        // Handlers are unhooked before clearing, so cleared lines stop driving totals. Platform,
        // device type, technician and warranty are left as they are for the next device.
        foreach (var line in Lines) line.PropertyChanged -= OnLineChanged;
        Lines.Clear();
        Images.Clear();
        AddImagesCommand.NotifyCanExecuteChanged();
        DeviceModel = string.Empty;
        DeviceLockType = DeviceLockType.None;
        DevicePassword = string.Empty;
        DevicePattern = string.Empty;
        Accessories = string.Empty;
        Problem = string.Empty;
        Notes = string.Empty;
        SelectedCatalogItem = null;
        LineQuantity = 1;
        LineWarranty = string.Empty;
        ManualName = string.Empty;
        ManualCost = 0;
        ManualPrice = 0;
        ManualQuantity = 1;
        ManualWarranty = string.Empty;
        LaborCost = 0;
        Discount = 0;
        IsDiagnosisOnly = false;
        ErrorMessage = null;
        RecalculateDevice();
    }

    private bool TryAddDeviceToCart()
    {
        // The device is validated, and on success the form's values move into a new cart entry.
        ErrorMessage = ValidateDevice();
        if (ErrorMessage is not null)
        {
            _snackbar.Show(ErrorMessage);
            return false;
        }

        // The lines now belong to the cart device. They are unhooked so later edits there do not
        // recompute the form's totals.
        foreach (var line in Lines) line.PropertyChanged -= OnLineChanged;
        Cart.Add(new CartDevice(SelectedDeviceType, DeviceModel.Trim(), DeviceLockType, CurrentLockValue,
            Accessories, Problem.Trim(), Notes, LaborCost, Discount, Lines.ToList(), Images.ToList())
        {
            Platform = SelectedPlatformOption,
            Technician = SelectedTechnician,
            WarrantyOf = WarrantyOf,
            IsDiagnosisOnly = IsDiagnosisOnly
        });
        // The warranty claim travels with the cart device and is cleared from the form so the next
        // device is not a claim by default.
        WarrantyOf = null;
        Lines.Clear();
        ClearDeviceForm();
        DeviceFocusRequest++;
        return true;
    }

    // ===================== الحفظ =====================

    private bool IsCustomerValid() =>
        !string.IsNullOrWhiteSpace(CustomerName) && Customer.NormalizePhone(CustomerPhone).Length >= MinPhoneDigits;

    /// <summary>
    /// A complete but un-added device form is enough to save, because SaveAsync moves it into the
    /// cart first.
    /// </summary>
    private bool CanSave() => !IsBusy && IsCustomerValid() && (Cart.Count > 0 || IsDeviceFormComplete());

    /// <summary>
    /// Busy is reported last because it is the only remaining reason CanSave can be false.
    /// </summary>
    private string SaveBlockedReason()
    {
        if (!IsCustomerValid()) return "أدخل اسم العميل ورقم هاتف صحيح";
        if (Cart.Count == 0 && !IsDeviceFormComplete()) return "أضف جهازاً واحداً على الأقل إلى الفاتورة";
        return "جارٍ تنفيذ عملية أخرى";
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        // Checked at run time rather than in CanSave, so a user without the permission gets a
        // message instead of a silently disabled button.
        if (!_session.Can(u => u.CanAddOrder))
        {
            _snackbar.Show("لا تملك صلاحية استلام جهاز جديد");
            return;
        }

        // A complete form is moved into the cart first. If the invoice later fails, that device
        // stays in the cart. A partly filled form blocks the save, so its data is not silently
        // left out.
        if (IsDeviceFormComplete())
        {
            if (!TryAddDeviceToCart()) return;
        }
        else if (!IsDeviceFormEmpty())
        {
            ErrorMessage = "أكمل بيانات الجهاز في النموذج (الموديل والعطل) أو فرّغه قبل حفظ الفاتورة";
            _snackbar.Show(ErrorMessage);
            return;
        }

        ErrorMessage = ValidateInvoice();
        if (ErrorMessage is not null)
        {
            _snackbar.Show(ErrorMessage);
            return;
        }

        IsBusy = true;
        try
        {
            // A snapshot of the cart, because Clear empties Cart before the returned devices are
            // paired with these entries by index.
            var cart = Cart.ToList();
            var invoice = await _orders.CreateInvoiceAsync(
                CustomerName.Trim(), CustomerPhone.Trim(),
                cart.Select(c => c.ToRequest()).ToList(),
                Payment, _session.UserName, PaymentMethod);
            // The returned devices are paired with the cart entries by position, which relies on
            // the invoice keeping the request order. Each device then gets its type object for
            // printing.
            var devices = invoice.Devices.ToList();
            for (var i = 0; i < devices.Count; i++)
                devices[i].DeviceType = cart[i].DeviceType;

            // Tells other screens that orders changed, so they can refresh.
            WeakReferenceMessenger.Default.Send(new OrdersChangedMessage());
            var orderIds = string.Join(ListSeparator, devices.Select(d => d.Id));
            _notifications.Show($"تم حفظ الفاتورة رقم {invoice.Id}",
                $"{invoice.CustomerName} • {CartSummary} (أوامر {orderIds}) • الإجمالي {invoice.Total:N0} د.ع");
            _snackbar.Show($"تم حفظ الفاتورة رقم {invoice.Id}: أوامر الصيانة {orderIds}");
            // The form is cleared as soon as the invoice exists, before tracking, printing or
            // messaging, which can fail without affecting the saved invoice.
            Clear();

            try
            {
                await LinkCloudTrackingAsync(devices);
            }
            catch (Exception ex)
            {
                _snackbar.Show($"الفاتورة {invoice.Id} محفوظة؛ ربط التتبع يكتمل تلقائياً لاحقاً ({ex.Message})");
            }

            // Printing and messaging run without being awaited, so the save finishes while they
            // continue.
            _ = RunPostSaveActionsAsync(devices);
            // Reloads the lists so inventory quantities reflect the stock this invoice used.
            await LoadAsync();
        }
        catch (BusinessRuleException ex)
        {
            // Business-rule messages are shown as they are, without the generic save-failure
            // prefix.
            ErrorMessage = ex.Message;
            _snackbar.Show(ex.Message);
        }
        catch (Exception ex)
        {
            ErrorMessage = $"تعذر حفظ الفاتورة: {ex.Message}";
            _snackbar.Show(ErrorMessage);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Clear()
    {
        // A warranty claim belongs to the customer being cleared, so it goes too.
        WarrantyOf = null;
        // Clears the device form and cart, then resets platform, type, customer and payment. The
        // chosen technician is kept.
        ClearDeviceForm();
        Cart.Clear();
        SelectedPlatformOption = PlatformOptions[0];
        SelectedDeviceType = null;
        SelectedCustomer = null;
        CustomerName = string.Empty;
        CustomerPhone = string.Empty;
        CustomerHint = null;
        Payment = 0;
        PaymentMethod = PaymentMethod.Cash;
        ErrorMessage = null;
        PhoneFocusRequest++;
    }

    private async Task LinkCloudTrackingAsync(IReadOnlyList<DeviceOrder> devices)
    {
        try
        {
            // A single token bounds both the start of the background task and the sync itself to
            // CloudTrackingWait. Any failure or timeout is swallowed, and the devices keep no
            // tracking id.
            using var timeout = new CancellationTokenSource(CloudTrackingWait);
            var trackingIds = await Task.Run(
                () => _tracking.SyncDevicesAsync(devices.Select(d => d.Id).ToList(), timeout.Token),
                timeout.Token);
            // Only devices that have an entry in the returned map get a TrackingId. Missing ids
            // are left unset.
            foreach (var device in devices)
            {
                if (trackingIds.TryGetValue(device.Id, out var trackingId))
                    device.TrackingId = trackingId;
            }
        }
        catch (Exception)
        {
            // فشل الربط لا يمنع إتمام الحفظ
        }
    }

    private async Task RunPostSaveActionsAsync(IReadOnlyList<DeviceOrder> devices)
    {
        try
        {
            // Receipts are printed for all devices, then stickers, then WhatsApp messages are sent
            // if both the setting and the user's permission allow it. The first failure stops the
            // remaining actions and shows one message.
            var settings = await _settings.GetAsync(false);
            if (settings.AutoPrintOnSave)
            {
                foreach (var order in devices)
                {
                    // Yielding between devices returns control to the caller's context, so the
                    // screen can process pending work between prints.
                    await Task.Yield();
                    _receiptPrinter.PrintReceipt(order, settings);
                }
            }

            if (settings.AutoPrintDeviceSticker)
            {
                foreach (var order in devices)
                {
                    await Task.Yield();
                    _stickerPrinter.PrintDeviceSticker(order, settings);
                }
            }

            if (settings.AutoSendWhatsAppOnSave && CanSendWhatsApp)
            {
                foreach (var order in devices)
                    await _whatsApp.SendTemplateAsync(WhatsAppTemplate.DeviceReceived, order);
            }
        }
        catch (Exception ex)
        {
            _snackbar.Show($"تم الحفظ، لكن تعذر إتمام الطباعة أو الإرسال: {ex.Message}");
        }
    }

    // ===================== التحقق =====================

    private string? ValidateDevice()
    {
        // Checks run in field order and return the first failure, so the user fixes one problem at
        // a time.
        if (string.IsNullOrWhiteSpace(DeviceModel)) return "أدخل موديل الجهاز";
        if (string.IsNullOrWhiteSpace(Problem)) return "أدخل العطل المشكو منه";
        if (DeviceLockType == DeviceLockType.Password && string.IsNullOrWhiteSpace(DevicePassword))
            return "أدخل رمز القفل أو اختر «بدون قفل»";
        if (DeviceLockType == DeviceLockType.Pattern && string.IsNullOrEmpty(DevicePattern))
            return "ارسم نمط القفل أو اختر «بدون قفل»";
        if (LaborCost < 0) return "أجر اليد لا يمكن أن يكون سالباً";
        if (Lines.Any(l => l.Quantity < 1 || l.UnitPrice < 0))
            return "راجع الكميات والأسعار في جدول القطع";
        // The discount may not exceed labor plus parts. For example, with labor 20000 and parts
        // 30000, any discount from 0 to 50000 is accepted.
        if (Discount < 0 || Discount > LaborCost + PartsCost)
            return "الخصم يجب أن يكون بين صفر ومجموع أجر اليد والقطع";

        // Stock is checked again at add time because other cart devices may have reserved the same
        // item since its line was entered.
        var overStock = Lines.FirstOrDefault(l => l.IsStockTracked && l.Quantity > AvailableFor(l.Item));
        return overStock is not null ? StockMessage(overStock.Item) : null;
    }

    private string? ValidateInvoice()
    {
        if (!IsCustomerValid()) return "أدخل اسم العميل ورقم هاتف صحيح";
        if (Cart.Count == 0) return "أضف جهازاً واحداً على الأقل إلى الفاتورة";
        // The down payment is bounded by the whole invoice total, not by any single device.
        if (Payment < 0 || Payment > CartTotal)
            return "الدفعة المقدمة يجب أن تكون بين صفر وإجمالي الفاتورة";
        return null;
    }

    // المتوفر من الصنف بعد خصم ما حُجز منه لأجهزة السلة
    private int AvailableFor(CatalogItem item) =>
        item.Available - Cart
            .SelectMany(c => c.Lines)
            .Where(l => l.IsStockTracked && l.Item.InventoryItemId == item.InventoryItemId)
            .Sum(l => l.Quantity);

    /// <summary>
    /// Availability means stock minus the quantities stock-tracked lines in cart devices hold for
    /// the same inventory id. For example, stock 10 with 3 and 2 reserved leaves 5, and the message
    /// then mentions 10 in stock with 5 reserved.
    /// </summary>
    private string StockMessage(CatalogItem item)
    {
        var reserved = item.Available - AvailableFor(item);
        return reserved <= 0
            ? $"الكمية المتوفرة من ({item.Name}) هي {item.Available} فقط"
            : $"الكمية المتوفرة من ({item.Name}) هي {item.Available}، حُجز منها {reserved} لأجهزة أخرى في الفاتورة";
    }

    // ===================== الحساب =====================

    private void AddFormLine(OrderLine line)
    {
        // قطع صيانة الضمان بلا سعر افتراضياً
        if (IsWarrantyClaim && !line.Item.IsService) line.UnitPrice = 0;
        // Each form line is hooked so edits to quantity or price update PartsCost and DeviceTotal
        // immediately.
        line.PropertyChanged += OnLineChanged;
        Lines.Add(line);
        RecalculateDevice();
    }

    private void OnLineChanged(object? sender, PropertyChangedEventArgs e) => RecalculateDevice();

    private void OnCartChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Devices are renumbered from 1 on every change. For example, removing the second of three
        // devices leaves them numbered 1 and 2.
        for (var i = 0; i < Cart.Count; i++) Cart[i].Number = i + 1;
        OnPropertyChanged(nameof(CartCount));
        OnPropertyChanged(nameof(CartSummary));
        SaveCommand.NotifyCanExecuteChanged();
        RecalculateCart();
    }

    private void RecalculateDevice()
    {
        // Order matters: PartsCost must be up to date before DeviceTotal uses it.
        PartsCost = Lines.Sum(l => l.LineTotal);
        DeviceTotal = LaborCost + PartsCost - Discount;
    }

    private void RecalculateCart()
    {
        // Remaining follows the new total, so it can go negative when a device removal drops the
        // total below the payment.
        CartTotal = Cart.Sum(c => c.Total);
        Remaining = CartTotal - Payment;
    }

    /// <summary>
    /// Accepts Arabic or Latin commas and drops empty or whitespace-only entries. For example,
    /// "شاحن,، جراب" gives two items.
    /// </summary>
    private static List<string> SplitList(string text) =>
        text.Split(new[] { '،', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    private static void Reset<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        // Clears the collection and then adds the items one by one, so bound views see a reset
        // followed by the additions.
        target.Clear();
        foreach (var item in items) target.Add(item);
    }

    // ===================== تغيّر الخصائص =====================

    partial void OnSelectedCustomerChanged(CustomerInfo? value)
    {
        // An empty suggestion phone leaves the current phone untouched.
        if (!string.IsNullOrWhiteSpace(value?.Phone))
            CustomerPhone = value.Phone;
    }

    /// <summary>
    /// A lookup starts on every keystroke. The version counter inside it discards all but the
    /// latest.
    /// </summary>
    partial void OnCustomerPhoneChanged(string value) => _ = LookupCustomerAsync(value);

    partial void OnSelectedPlatformOptionChanged(PlatformOption value)
    {
        // يُحفظ النص المكتوب ويُعاد إن تغيّر أثناء تحديث قائمة الموديلات
        var typed = DeviceModel;
        // If rebuilding the model list changes DeviceModel, the text the user typed is written
        // back under the sync flag before matching again.
        RefreshPlatformModels();
        if (DeviceModel != typed)
        {
            _isSyncingModel = true;
            DeviceModel = typed;
            _isSyncingModel = false;
        }
        SyncModelFromText();
        OnPropertyChanged(nameof(CatalogHint));
        ApplyPlatformFilter();
    }

    partial void OnSelectedDeviceModelChanged(DeviceModel? value)
    {
        // The flag is false only when the user picked the model directly; the model's name then
        // replaces the typed text. A match coming from typing keeps the user's exact text.
        if (value is not null && !_isSyncingModel)
        {
            _isSyncingModel = true;
            DeviceModel = value.ModelName;
            _isSyncingModel = false;
        }

        // اختيار موديل من منصة أخرى ينقل الاختيار إلى منصته
        if (value is not null && !BelongsTo(value, SelectedPlatformOption))
            SelectedPlatformOption = PlatformOptions.FirstOrDefault(o => o.Platform is not null && BelongsTo(value, o))
                                     ?? PlatformOptions[0];
        // Refiltering by the new model happens whether the model was picked or matched from text.
        ApplyPlatformFilter();
    }

    partial void OnDeviceModelChanged(string value)
    {
        // Skipped while a model-to-text write is in progress, which would otherwise re-match and
        // write back.
        if (!_isSyncingModel) SyncModelFromText();
    }

    partial void OnSelectedCatalogItemChanged(CatalogItem? value)
    {
        // Deselecting leaves any warranty text already entered.
        if (value is not null) LineWarranty = value.WarrantyPeriod ?? string.Empty;
    }

    partial void OnLaborCostChanged(decimal value) => RecalculateDevice();

    partial void OnWarrantyOfChanged(DeviceOrder? value)
    {
        // The old check is cleared at once, so a stale result never shows against a different
        // order while the new one loads.
        WarrantyCheck = null;
        if (value is not null) _ = LoadWarrantyCheckAsync(value.Id);
    }

    partial void OnIsDiagnosisOnlyChanged(bool value)
    {
        // Only switching on has an effect. Switching off leaves the form empty of pricing, to be
        // filled again.
        if (!value) return;
        foreach (var line in Lines) line.PropertyChanged -= OnLineChanged;
        Lines.Clear();
        LaborCost = 0;
        Discount = 0;
        RecalculateDevice();
    }

    partial void OnDiscountChanged(decimal value) => RecalculateDevice();

    /// <summary>
    /// Only the cart figures depend on the payment. Device totals are not affected.
    /// </summary>
    partial void OnPaymentChanged(decimal value) => RecalculateCart();
}
