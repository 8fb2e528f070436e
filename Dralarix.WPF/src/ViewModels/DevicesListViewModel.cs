/*
 * Backs a device-order list page: it builds a DeviceFilter from the status tab, search text, date
 * range and device type, runs the query on a fresh unit of work, and fills Devices, the Kanban
 * board and the cost totals. Filter property changes start a reload only after InitializeAsync has
 * set _isActive, and search text waits for a short debounce first. A version counter lets only the
 * newest of several overlapping loads apply its results. Commands that act on the selected order
 * check session permissions, and after a change they broadcast OrdersChangedMessage and reload.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;
using Dralarix.WPF.Infrastructure;
using Dralarix.WPF.Navigation;

namespace Dralarix.WPF.ViewModels;

/// <summary>سجل الأجهزة.</summary>
public partial class DevicesListViewModel : ObservableObject, INavigationAware, ISearchHost
{
    /// <summary>
    /// How long typing must pause before the search runs; each new keystroke restarts this wait.
    /// </summary>
    private static readonly TimeSpan SearchDelay = TimeSpan.FromMilliseconds(350);

    // Reserved id 0 for the all-types entry; it clears the device-type filter.
    private static readonly DeviceType AllTypes = new() { Id = 0, Name = "كل الأنواع" };

    /// <summary>
    /// Each operation creates its own unit of work from this factory and disposes it when done;
    /// none is kept between calls.
    /// </summary>
    private readonly Func<IUnitOfWork> _unitOfWorkFactory;
    private readonly IOrderService _orders;
    private readonly IUserSession _session;
    private readonly ISettingsService _settings;
    private readonly IReceiptPrintService _receiptPrinter;
    private readonly IDeviceStickerPrintService _stickerPrinter;
    private readonly IWhatsAppService _whatsApp;
    private readonly IDialogService _dialogs;
    private readonly ISnackbarService _snackbar;
    // Static so the last-used view sticks across navigations to this page.
    private static bool _lastKanbanView;
    /// <summary>
    /// Belongs to the latest pending search delay; the previous one is cancelled when a new
    /// keystroke replaces it.
    /// </summary>
    private CancellationTokenSource? _searchDebounce;
    /// <summary>
    /// Raised by each LoadAsync call. If load 1 starts, then load 2 starts and sets this to 2, load
    /// 1's results are dropped when it finishes, because 1 != 2.
    /// </summary>
    private int _loadVersion;
    /// <summary>
    /// Stays false until InitializeAsync has loaded the device types. Until then, filter changes
    /// (such as OnNavigatedTo preselecting a tab) only store values and start no query.
    /// </summary>
    private bool _isActive;

    [ObservableProperty]
    private StatusTab _selectedTab;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private DateTime? _fromDate;

    [ObservableProperty]
    private DateTime? _toDate;

    [ObservableProperty]
    private DeviceType _selectedDeviceType = AllTypes;

    /// <summary>
    /// Changing the selection re-evaluates CanExecute for each of the six selection commands
    /// listed.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ChangeStatusCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeliverCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
    [NotifyCanExecuteChangedFor(nameof(ReprintReceiptCommand))]
    [NotifyCanExecuteChangedFor(nameof(PrintDeviceStickerCommand))]
    [NotifyCanExecuteChangedFor(nameof(SendWhatsAppCommand))]
    private DeviceOrder? _selectedDevice;

    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// Starts from the static last-used value, so a new instance opens in the same view.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTableView))]
    private bool _isKanbanView = _lastKanbanView;

    [ObservableProperty]
    private int _devicesCount;

    [ObservableProperty]
    private decimal _totalCost;

    [ObservableProperty]
    private decimal _totalPaid;

    [ObservableProperty]
    private decimal _totalRemaining;

    public DevicesListViewModel(
        Func<IUnitOfWork> unitOfWorkFactory,
        IOrderService orders,
        IUserSession session,
        ISettingsService settings,
        IReceiptPrintService receiptPrinter,
        IDeviceStickerPrintService stickerPrinter,
        IWhatsAppService whatsApp,
        IDialogService dialogs,
        ISnackbarService snackbar,
        KanbanBoardViewModel kanban)
    {
        Kanban = kanban;
        // Reloads through the command after the board saves its own edits, so the list and the
        // totals pick up those changes.
        Kanban.ChangesSaved += (_, _) => LoadCommand.Execute(null);
        _unitOfWorkFactory = unitOfWorkFactory;
        _orders = orders;
        _session = session;
        _settings = settings;
        _receiptPrinter = receiptPrinter;
        _stickerPrinter = stickerPrinter;
        _whatsApp = whatsApp;
        _dialogs = dialogs;
        _snackbar = snackbar;

        // The first tab has a null status and means no status filter; one tab follows for each
        // DeviceStatus value, in enum order.
        Tabs = new[] { new StatusTab("الكل", null) }
            .Concat(Enum.GetValues<DeviceStatus>().Select(s => new StatusTab(s.ToLabel(), s)))
            .ToList();
        // Sets the field directly, so OnSelectedTabChanged does not run during construction.
        _selectedTab = Tabs[0];

        // The all-types entry always comes first; InitializeAsync appends the stored types after
        // it.
        DeviceTypes.Add(AllTypes);
    }

    public ObservableCollection<DeviceType> DeviceTypes { get; } = new();

    public ObservableCollection<DeviceOrder> Devices { get; } = new();

    public IReadOnlyList<StatusTab> Tabs { get; }

    public KanbanBoardViewModel Kanban { get; }

    /// <summary>Inverse of <see cref="IsKanbanView"/> — the two-way view switch toggles one flag.</summary>
    public bool IsTableView
    {
        get => !IsKanbanView;
        set
        {
            // Only true has an effect. Setting false is ignored, so the Kanban view can be turned
            // on only through IsKanbanView.
            if (value)
                IsKanbanView = false;
        }
    }

    public void OnNavigatedTo(object? parameter)
    {
        // First finds a match for any defined DeviceStatus, because Tabs holds one tab per enum
        // value.
        if (parameter is DeviceStatus status)
            SelectedTab = Tabs.First(t => t.Status == status);
    }

    [RelayCommand]
    private async Task InitializeAsync()
    {
        try
        {
            await using var unitOfWork = _unitOfWorkFactory();
            foreach (var type in await unitOfWork.DeviceTypes.GetAllAsync())
                DeviceTypes.Add(type);
        }
        catch (Exception ex)
        {
            // A failure here is reported but does not stop the page: activation and the device
            // load still run, with only the all-types entry available.
            _snackbar.Show($"تعذر تحميل أنواع الأجهزة: {ex.Message}");
        }

        // Set before the first load, so from here on every filter change reloads the list.
        _isActive = true;
        await LoadAsync();
    }

    // ---------------------------------------------------------- Load

    [RelayCommand]
    private async Task LoadAsync()
    {
        var version = ++_loadVersion;
        // The selected order's id is kept so the selection can be restored after the reload; it
        // becomes null if that order is no longer in the results.
        var selectedId = SelectedDevice?.Id;
        IsLoading = true;

        try
        {
            // In Kanban view the tab's status is left out, so the results include every status.
            // Device type id 0 (the all-types entry) maps to no type filter.
            var filter = new DeviceFilter
            {
                Status = IsKanbanView ? null : SelectedTab.Status,
                Search = SearchText,
                FromDate = FromDate,
                ToDate = ToDate,
                DeviceTypeId = SelectedDeviceType.Id == 0 ? null : SelectedDeviceType.Id,
            };

            await using var unitOfWork = _unitOfWorkFactory();
            var results = await unitOfWork.Devices.SearchAsync(filter);

            // A newer load started while this query ran, so these results are stale and are
            // discarded.
            if (version != _loadVersion)
                return;

            Devices.Clear();
            foreach (var device in results)
                Devices.Add(device);

            SelectedDevice = Devices.FirstOrDefault(d => d.Id == selectedId);
            // The second argument is true only when neither date bound is set.
            Kanban.Show(results, FromDate is null && ToDate is null);

            // The totals cover every returned order, not only the selected one.
            DevicesCount = results.Count;
            TotalCost = results.Sum(d => d.Total);
            TotalPaid = results.Sum(d => d.Paid);
            TotalRemaining = results.Sum(d => d.Remaining);
        }
        catch (Exception ex)
        {
            _snackbar.Show($"تعذر تحميل سجل الأجهزة: {ex.Message}");
        }
        finally
        {
            // Only the newest load clears the flag, so an older call that finishes late does not
            // hide the indicator while a newer load is still running.
            if (version == _loadVersion)
                IsLoading = false;
        }
    }

    [RelayCommand]
    private void ClearFilters()
    {
        // The saved value is restored below instead of forcing true, so clearing filters before
        // initialization still starts no load.
        var active = _isActive;
        _isActive = false; // reload once below, not once per changed filter
        SelectedTab = Tabs[0];
        SearchText = string.Empty;
        FromDate = null;
        ToDate = null;
        SelectedDeviceType = AllTypes;
        _isActive = active;
        ReloadIfActive();
    }

    // ---------------------------------------------------------- Selection actions

    /// <summary>عرض صور الجهاز</summary>
    [RelayCommand]
    private async Task ShowImagesAsync(DeviceOrder? order)
    {
        if (order is null)
            return;

        // The gallery owns add/remove itself; refresh so the row's photo-count badge stays current.
        if (_dialogs.ShowImageGallery(order))
            await LoadAsync();
    }

    /// <summary>الإرجاع للضمان لجهاز سبق تسليمه</summary>
    [RelayCommand]
    private void ReturnForWarranty(DeviceOrder? order)
    {
        if (order is null)
            return;
        // Uses the add-order permission because a warranty return opens the new-order page.
        if (!_session.Can(u => u.CanAddOrder))
        {
            _snackbar.Show("لا تملك صلاحية استلام جهاز جديد");
            return;
        }
        // Only a delivered order can come back under warranty.
        if (order.Status != DeviceStatus.Delivered)
        {
            _snackbar.Show("الإرجاع للضمان يكون لجهاز سبق تسليمه للعميل");
            return;
        }

        // Passes the delivered order as the navigation parameter for the new-order page.
        WeakReferenceMessenger.Default.Send(new NavigateMessage(AppPage.NewOrder, order));
    }

    /// <summary>عرض شكل القفل المدخل</summary>
    [RelayCommand]
    private void ShowPattern(DeviceOrder? order)
    {
        if (order is not null)
            _dialogs.ShowPattern(order);
    }

    [RelayCommand]
    private void OpenNewOrder()
    {
        WeakReferenceMessenger.Default.Send(new NavigateMessage(AppPage.NewOrder));
    }

    private bool HasSelection() => SelectedDevice is not null;
    private bool CanChangeStatus() => HasSelection() && _session.Can(u => u.CanChangeStatus);
    /// <summary>
    /// Delivery sets the status to Delivered, so it is disabled for orders already Delivered.
    /// </summary>
    private bool CanDeliver() => HasSelection() && SelectedDevice!.Status != DeviceStatus.Delivered
                              && _session.Can(u => u.CanDeliverOrder);
    private bool CanDelete() => HasSelection() && _session.Can(u => u.CanDeleteOrder);
    private bool CanWhatsApp() => HasSelection() && _session.Can(u => u.CanSendWhatsApp);

    [RelayCommand(CanExecute = nameof(CanChangeStatus))]
    private Task ChangeStatusAsync() => OpenStatusDialogAsync(presetStatus: null);

    [RelayCommand(CanExecute = nameof(CanDeliver))]
    private Task DeliverAsync() => OpenStatusDialogAsync(DeviceStatus.Delivered);

    /// <summary>حذف أمر الصيانة</summary>
    [RelayCommand(CanExecute = nameof(CanDelete))]
    private async Task DeleteAsync()
    {
        // CanDelete guarantees a selection here.
        var device = SelectedDevice!;
        if (!_dialogs.Confirm(
                $"سيتم إلغاء أمر الصيانة رقم {device.Id} للعميل ({device.CustomerName}) وإخفاؤه من السجل مع مدفوعاته، وإعادة القطع المصروفة له إلى المخزن.\nهل أنت متأكد؟",
                "تأكيد الحذف"))
        {
            return;
        }

        try
        {
            // defense-in-depth: the button's CanExecute guards the UI, this check is the last gate.
            _session.Demand(u => u.CanDeleteOrder, "حذف أمر الصيانة");

            var externalParts = default(ExternalPartsDisposition?);
            // This block ends before _orders.DeleteAsync runs, so the unit of work is disposed
            // first, including on the cancel path.
            await using (var unitOfWork = _unitOfWorkFactory())
            {
                // Collects the order lines that have no stock item and are not services, labelled
                // "description ×quantity" when the quantity is above 1. If there are none, no
                // dialog appears and externalParts stays null.
                var names = (await unitOfWork.OrderLines.FindAsync(l => l.DeviceId == device.Id))
                    .Where(l => l.ItemId is null && !l.IsService)
                    .Select(l => l.Quantity > 1 ? $"{l.Description} ×{l.Quantity}" : l.Description)
                    .ToList();
                if (names.Count > 0)
                {
                    externalParts = _dialogs.AskExternalPartsDisposition(names);
                    if (externalParts is null)
                        return; // the technician cancelled the dialog — nothing deleted
                }
            }

            // Receives the current user name and the chosen disposition, which is null when the
            // order had no external parts.
            await _orders.DeleteAsync(device.Id, _session.UserName, externalParts);
            _snackbar.Show($"تم حذف أمر الصيانة رقم {device.Id}");
            await RefreshAfterChangeAsync();
        }
        catch (Exception ex)
        {
            // Business-rule messages are shown as they are; any other error gets the generic
            // can't-delete prefix.
            _snackbar.Show(ex is BusinessRuleException ? ex.Message : $"تعذر حذف أمر الصيانة: {ex.Message}");
        }
    }

    /// <summary>إعادة طباعة</summary>
    [RelayCommand(CanExecute = nameof(HasSelection))]
    private Task ReprintReceiptAsync() =>
        PrintAsync((order, s) => _receiptPrinter.PrintReceipt(order, s));

    // طباعة ستيكر الجهاز
    [RelayCommand(CanExecute = nameof(HasSelection))]
    private Task PrintDeviceStickerAsync() =>
        PrintAsync((order, s) => _stickerPrinter.PrintDeviceSticker(order, s));

    /// <summary>قالب حسب الحالة</summary>
    [RelayCommand(CanExecute = nameof(CanWhatsApp))]
    private void SendWhatsApp()
    {
        // CanWhatsApp guarantees a selection here.
        var order = SelectedDevice!;
        // Delivered and Cancelled share the finished template. Any status not listed falls back to the
        // received template.
        var template = order.Status switch
        {
            DeviceStatus.Delivered or DeviceStatus.Cancelled => WhatsAppTemplate.OrderFinished,
            DeviceStatus.Repaired => WhatsAppTemplate.RepairCompleted,
            _ => WhatsAppTemplate.DeviceReceived,
        };

        _ = _whatsApp.SendTemplateAsync(template, order); // نار ونسيان — دائماً في الخلفية
        // This message appears before the send finishes, so it does not confirm that the message
        // was delivered.
        _snackbar.Show($"جارٍ إرسال رسالة الواتساب إلى {order.CustomerName} في الخلفية");
    }

    /// <summary>تغيير الحالة عبر الحوار</summary>
    private async Task OpenStatusDialogAsync(DeviceStatus? presetStatus)
    {
        // Reloads only when the dialog returns true. A null preset leaves the status open for the
        // user to choose; DeliverAsync passes Delivered.
        if (_dialogs.ShowUpdateStatus(SelectedDevice!, presetStatus))
            await RefreshAfterChangeAsync();
    }

    /// <summary>
    /// Loads a fresh copy of the selected order with its details instead of printing the list row;
    /// if the order was removed in the meantime, the user is told and nothing prints.
    /// </summary>
    private async Task PrintAsync(Func<DeviceOrder, AppSettings, bool> print)
    {
        try
        {
            await using var unitOfWork = _unitOfWorkFactory();
            var order = await unitOfWork.Devices.GetWithDetailsAsync(SelectedDevice!.Id);
            if (order is null)
            {
                _snackbar.Show("أمر الصيانة لم يعد موجوداً");
                return;
            }

            var settings = await _settings.GetAsync();
            print(order, settings);
        }
        catch (Exception ex)
        {
            _snackbar.Show($"تعذرت الطباعة: {ex.Message}");
        }
    }

    private async Task RefreshAfterChangeAsync()
    {
        // Tells other listeners that orders changed, then reloads this list.
        WeakReferenceMessenger.Default.Send(new OrdersChangedMessage());
        await LoadAsync();
    }

    // ---------------------------------------------------------- Filters

    partial void OnSelectedTabChanged(StatusTab value) => ReloadIfActive();
    /// <summary>
    /// Only search text is debounced; every other filter reloads as soon as it changes.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        if (_isActive)
            _ = DebouncedLoadAsync();
    }
    partial void OnFromDateChanged(DateTime? value) => ReloadIfActive();
    partial void OnToDateChanged(DateTime? value) => ReloadIfActive();
    partial void OnSelectedDeviceTypeChanged(DeviceType value) => ReloadIfActive();

    // عرض بطاقات/أعمدة
    partial void OnIsKanbanViewChanged(bool value)
    {
        // Stored in the static field so the next instance of this page opens in the same view.
        _lastKanbanView = value;
        ReloadIfActive();
    }

    private void ReloadIfActive()
    {
        // Runs through LoadCommand without awaiting it; overlapping runs are resolved by
        // _loadVersion.
        if (_isActive)
            LoadCommand.Execute(null);
    }

    /// <summary>كل حرف يعيد الشبكة، مع تأخير خفيف.</summary>
    private async Task DebouncedLoadAsync()
    {
        // When "abc" is typed within 350 ms, the delays started for "a" and "b" are cancelled, and
        // only the one for "c" goes on to load.
        _searchDebounce?.Cancel();
        var source = _searchDebounce = new CancellationTokenSource();
        try
        {
            // The token only cuts short the delay. Once LoadAsync has started, a later keystroke
            // cannot stop it, and _loadVersion drops its results instead.
            await Task.Delay(SearchDelay, source.Token);
            await LoadAsync();
        }
        catch (OperationCanceledException)
        {
            // superseded by a newer keystroke
        }
    }
}
