/*
 * Loads inventory items, suppliers and device models through a fresh unit of work, keeps the full
 * lists in private fields and shows filtered copies in Items and ModelChoices. Selecting a row
 * copies its values into the editor properties. Saving builds a new InventoryItem from those
 * properties and passes it, with the chosen model ids and any supplier payment, to the inventory
 * service, then reloads. Model selection is held in each ModelChoice's IsSelected flag, and a
 * PropertyChanged handler mirrors that flag into SelectedModels. Commands run through RunAsync,
 * which turns exceptions into snackbar messages.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Interfaces;
using Dralarix.WPF.Infrastructure;
using Dralarix.WPF.Navigation;

namespace Dralarix.WPF.ViewModels;

/// <summary>
/// واجهة إدارة المخزون: بحث وتحرير الأصناف بنمط الجرد.
/// </summary>
public partial class InventoryViewModel : ObservableObject, IHotkeySave, ISearchHost
{
    /// <summary>
    /// Called once per reload, so each load works on its own unit of work, which is disposed when
    /// ReloadAsync finishes.
    /// </summary>
    private readonly Func<IUnitOfWork> _unitOfWorkFactory;
    private readonly IInventoryService _inventory;
    private readonly IDeviceModelService _deviceModels;
    private readonly IDeviceStickerPrintService _barcodePrinter;
    private readonly ISettingsService _settings;
    private readonly IUserSession _session;
    private readonly IDialogService _dialogs;
    private readonly ISnackbarService _snackbar;

    // عنصر "بدون مورد" داخل القائمة
    private static readonly Supplier NoSupplier = new() { Id = 0, SupplierName = "بدون مورد" };

    /// <summary>
    /// UpdateTiles fills these four tiles after each reload, and the constructor exposes them
    /// through Tiles in this order.
    /// </summary>
    private readonly StatCard _countTile = new("عدد الأصناف", PackIconKind.PackageVariantClosed, "Accent.Total");
    private readonly StatCard _costTile = new("قيمة المخزون بالتكلفة", PackIconKind.CashMultiple, "Status.InProgress");
    private readonly StatCard _saleTile = new("القيمة البيعية المتوقعة", PackIconKind.TagMultiple, "Status.Repaired");
    private readonly StatCard _lowTile = new("أصناف بلغت حد الطلب", PackIconKind.AlertCircleOutline, "Status.Cancelled");

    /// <summary>
    /// Every loaded item, sorted by name. Items is rebuilt from this list by ApplyFilter and never
    /// holds more than it does.
    /// </summary>
    private List<InventoryItem> _allItems = new();
    /// <summary>
    /// One ModelChoice per device model, each with OnModelChoiceChanged attached. ModelChoices is
    /// the filtered subset of this list.
    /// </summary>
    private List<ModelChoice> _allModelChoices = new();
    /// <summary>
    /// Maps an item id to the ids of its compatible models. An item with no entry is treated as
    /// having no models.
    /// </summary>
    private IReadOnlyDictionary<int, IReadOnlyList<int>> _compatibility =
        new Dictionary<int, IReadOnlyList<int>>();

    [ObservableProperty] private bool _isModelPickerOpen;
    [ObservableProperty] private string _modelSearchText = string.Empty;

    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private bool _showLowStockOnly;
    /// <summary>
    /// OnSelectedItemChanged copies a non-null selection into the editor fields.
    /// </summary>
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(PrintLabelCommand))]
    private InventoryItem? _selectedItem;

    /// <summary>
    /// Zero means the editor holds a new item. Any other value is the id of the item being edited,
    /// and it enables Delete and TransferToWaste.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditing), nameof(EditorTitle), nameof(ShowSupplierPayment))]
    [NotifyCanExecuteChangedFor(nameof(DeleteCommand), nameof(TransferToWasteCommand))]
    private int _editId;

    [ObservableProperty] private string _itemName = string.Empty;
    [ObservableProperty] private string _itemCode = string.Empty;

    /// <summary>
    /// Only SparePart counts as stock-tracked, which gates waste transfer and the supplier payment.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStockTracked))]
    [NotifyCanExecuteChangedFor(nameof(TransferToWasteCommand))]
    private ItemType _selectedItemType;

    [ObservableProperty] private DevicePlatform _selectedPlatform;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PurchaseValue), nameof(SupplierDebt), nameof(ShowSupplierPayment))]
    private decimal _purchasePrice;

    [ObservableProperty] private decimal _sellingPrice;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PurchaseValue), nameof(SupplierDebt), nameof(ShowSupplierPayment))]
    private int _quantity;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SupplierDebt))]
    private decimal _paidToSupplier;

    /// <summary>
    /// Set once the user changes PaidToSupplier directly. While it is set, SyncPaid leaves the
    /// amount alone. PayFull and NewItem reset it.
    /// </summary>
    private bool _paidEditedManually;
    /// <summary>
    /// True only during SyncPaid's own assignment, so that OnPaidToSupplierChanged can tell that
    /// write apart from a user edit.
    /// </summary>
    private bool _isSyncingPaid;
    [ObservableProperty] private int _minQuantity = 1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSupplierPayment))]
    private Supplier _selectedSupplier = NoSupplier;
    [ObservableProperty] private string _itemNotes = string.Empty;
    [ObservableProperty] private string _warrantyPeriod = string.Empty;

    public ObservableCollection<ModelChoice> ModelChoices { get; } = new();
    public ObservableCollection<ModelChoice> SelectedModels { get; } = new();

    public IReadOnlyList<StatCard> Tiles { get; }
    public ObservableCollection<InventoryItem> Items { get; } = new();
    public ObservableCollection<Supplier> Suppliers { get; } = new();
    public IReadOnlyList<ItemType> ItemTypes { get; } = Enum.GetValues<ItemType>();
    public IReadOnlyList<DevicePlatform> Platforms { get; } = Enum.GetValues<DevicePlatform>();
    public IReadOnlyList<string> WasteReasons { get; } = new[]
    {
        "كسر أثناء التركيب",
        "عيب مصنعي",
        "تلف تخزين",
        "منتهية الصلاحية"
    };
    public IReadOnlyList<string> WarrantyOptions { get; } = WarrantyPresets.All;
    [ObservableProperty] private int _wasteQuantity = 1;
    [ObservableProperty] private string _wasteReason = string.Empty;
    [ObservableProperty] private bool _isBusy;

    public InventoryViewModel(
        Func<IUnitOfWork> unitOfWorkFactory,
        IInventoryService inventory,
        IDeviceModelService deviceModels,
        IDeviceStickerPrintService barcodePrinter,
        ISettingsService settings,
        IUserSession session,
        IDialogService dialogs,
        ISnackbarService snackbar)
    {
        _unitOfWorkFactory = unitOfWorkFactory;
        _inventory = inventory;
        _deviceModels = deviceModels;
        _barcodePrinter = barcodePrinter;
        _settings = settings;
        _session = session;
        _dialogs = dialogs;
        _snackbar = snackbar;
        Tiles = new[] { _countTile, _costTile, _saleTile, _lowTile };
        // NoSupplier is added first so that SelectedSupplier has a matching entry before the first
        // reload.
        Suppliers.Add(NoSupplier);
    }

    /// <summary>ينفّذ أمر الحفظ عند استعمال اختصار الحفظ من لوحة المفاتيح.</summary>
    public void SaveFromHotkey() => SaveCommand.Execute(null);

    /// <summary>
    /// Also used as the CanExecute of DeleteCommand.
    /// </summary>
    public bool IsEditing => EditId != 0;

    public string EditorTitle => IsEditing ? "تعديل بيانات الصنف" : "صنف جديد";

    // الصنف العام يُتتبع كمخزون؛ الخدمة ليست تكلفة/كمية
    public bool IsStockTracked => SelectedItemType == ItemType.SparePart;
    /// <summary>
    /// For example, Quantity 5 at PurchasePrice 2000 gives 10000.
    /// </summary>
    public decimal PurchaseValue => Quantity * PurchasePrice;
    /// <summary>
    /// With PurchaseValue 10000 and PaidToSupplier 4000 the debt is 6000. An overpayment is clamped
    /// to 0.
    /// </summary>
    public decimal SupplierDebt => Math.Max(0, PurchaseValue - PaidToSupplier);
    /// <summary>
    /// True only for a new stock-tracked item with a real supplier and a positive value. SaveAsync
    /// sends the paid amount only in this case and sends null otherwise.
    /// </summary>
    public bool ShowSupplierPayment => !IsEditing && IsStockTracked
                                       && SelectedSupplier.Id != 0 && PurchaseValue > 0;

    private void SyncPaid()
    {
        // A manual edit wins. The amount stops following PurchaseValue until PayFull or NewItem
        // clears the flag.
        if (_paidEditedManually) return;
        _isSyncingPaid = true;
        PaidToSupplier = PurchaseValue;
        _isSyncingPaid = false;
    }

    public string ModelPickerText =>
        SelectedModels.Count > 0 ? CompatibilitySummary : "اختر الموديلات...";

    /// <summary>
    /// With 5 models selected, this shows the count and the first three names followed by an
    /// ellipsis. With exactly 3 there is no ellipsis, and with 1 only that model's name is shown.
    /// </summary>
    public string CompatibilitySummary
    {
        get
        {
            var count = SelectedModels.Count;
            return count switch
            {
                0 => "قطعة عامة: تناسب كل موديلات النظام",
                1 => SelectedModels[0].Name,
                _ => $"{count} موديلات: {string.Join("، ", SelectedModels.Take(3).Select(m => m.Name))}{(count > 3 ? "…" : string.Empty)}"
            };
        }
    }

    /// <summary>
    /// Clears the manual flag so the paid amount again equals the full purchase value.
    /// </summary>
    [RelayCommand]
    private void PayFull()
    {
        _paidEditedManually = false;
        SyncPaid();
    }

    /// <summary>
    /// Reloads and reselects the current item by id, if one is selected.
    /// </summary>
    [RelayCommand]
    private Task LoadAsync() => ReloadAsync(SelectedItem?.Id);

    [RelayCommand]
    private void NewItem()
    {
        // Cleared first. OnSelectedItemChanged returns early on null, so it does not refill the
        // fields being reset below.
        SelectedItem = null;
        EditId = 0;
        ItemName = string.Empty;
        ItemCode = string.Empty;
        SelectedItemType = ItemType.SparePart;
        SelectedPlatform = DevicePlatform.All;
        PurchasePrice = 0;
        SellingPrice = 0;
        Quantity = 0;
        MinQuantity = 1;
        SelectedSupplier = NoSupplier;
        ItemNotes = string.Empty;
        // PurchasePrice and Quantity were set to 0 above, but SyncPaid skipped them if the manual
        // flag was still set. Resetting the flag and syncing here brings the paid amount to 0.
        _paidEditedManually = false;
        SyncPaid();
        WarrantyPeriod = string.Empty;
        WasteQuantity = 1;
        WasteReason = string.Empty;
        ModelSearchText = string.Empty;
        IsModelPickerOpen = false;
        // Unchecks every choice, and the handler then empties SelectedModels.
        SelectModels(Array.Empty<int>());
    }

    [RelayCommand]
    private void RemoveModel(ModelChoice? choice)
    {
        // Only the flag changes. OnModelChoiceChanged removes the choice from SelectedModels.
        if (choice is not null) choice.IsSelected = false;
    }

    [RelayCommand]
    private void ClearModels() => SelectModels(Array.Empty<int>());

    [RelayCommand]
    private void ToggleModelPicker() => IsModelPickerOpen = !IsModelPickerOpen;

    [RelayCommand]
    private async Task ManageModelsAsync()
    {
        IsModelPickerOpen = false;
        // DevicePlatform.All is sent as null, meaning no platform filter in the models manager.
        DevicePlatform? platform = SelectedPlatform == DevicePlatform.All ? null : SelectedPlatform;
        // When the manager reports no change, nothing is reloaded.
        if (!_dialogs.ShowDeviceModelsManager(platform)) return;

        // يُحفظ الاختيار الحالي قبل إعادة التحميل
        var selected = SelectedModels.Select(m => m.Id).ToList();
        // LoadModelsAsync replaces every choice object and clears SelectedModels, so the ids
        // captured above are the only way to restore the selection. Models that were deleted
        // simply drop out.
        await LoadModelsAsync();
        SelectModels(selected);
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        await RunAsync(async () =>
        {
            // The permission check comes before anything is sent to the service.
            _session.Demand(u => u.CanEditInventory, "إضافة وتعديل الأصناف");
            // Captured before saving, because the steps after the save reset EditId.
            var isNew = EditId == 0;
            var selectedModels = SelectedModels.Select(m => m.Id).ToList();
            // NoSupplier's id 0 is stored as a null SupplierId. The model ids and optional payment
            // are passed alongside the item.
            var item = await _inventory.SaveItemAsync(new InventoryItem
            {
                Id = EditId,
                ItemName = ItemName,
                ItemCode = ItemCode,
                ItemType = SelectedItemType,
                Platform = SelectedPlatform,
                PurchasePrice = PurchasePrice,
                SellingPrice = SellingPrice,
                Quantity = Quantity,
                MinQuantity = MinQuantity,
                SupplierId = SelectedSupplier.Id == 0 ? null : SelectedSupplier.Id,
                Notes = ItemNotes,
                WarrantyPeriod = WarrantyPeriod
            }, _session.UserName, selectedModels,
                ShowSupplierPayment ? PaidToSupplier : null);
            // Runs before the editor is reset, so the debt and supplier name still reflect what
            // was just saved.
            if (ShowSupplierPayment && SupplierDebt > 0)
                _snackbar.Show($"سُجّل دين {SupplierDebt:N0} د.ع على المركز للمورد ({SelectedSupplier.SupplierName})");
            _snackbar.Show($"تم حفظ الصنف ({item.ItemName})");
            // An existing item is reloaded and reselected using the id returned by the service.
            if (isNew)
            {
                // إضافة سريعة: يُحفظ ويُراجع الجدول ويُفرَّغ النموذج
                // للصنف التالي بدل إغلاق نمط الجرد
                await ReloadAsync(null);
                NewItem();
            }
            else await ReloadAsync(item.Id);
        });
    }

    [RelayCommand(CanExecute = nameof(IsEditing))]
    private Task DeleteAsync()
    {
        // Declining the confirmation ends the command without touching the permission check or the
        // service.
        if (!_dialogs.Confirm($"سيتم حذف الصنف ({ItemName}) نهائياً. هل أنت متأكد؟", "تأكيد الحذف"))
            return Task.CompletedTask;
        return RunAsync(async () =>
        {
            _session.Demand(u => u.CanDeleteInventory, "حذف الأصناف");
            await _inventory.DeleteItemAsync(EditId);
            _snackbar.Show("تم حذف الصنف");
            // The editor is cleared before the reload, and the reload is called without an id, so
            // no row is selected afterwards.
            NewItem();
            await ReloadAsync();
        });
    }

    private bool CanTransferToWaste() => IsEditing && IsStockTracked;

    [RelayCommand(CanExecute = nameof(CanTransferToWaste))]
    private Task TransferToWasteAsync()
    {
        return RunAsync(async () =>
        {
            _session.Demand(u => u.CanEditInventory, "نقل الأصناف إلى التوالف");
            // Uses the editor's current EditId, WasteQuantity and WasteReason.
            await _inventory.TransferToWasteAsync(EditId, WasteQuantity, WasteReason, _session.UserName);
            _snackbar.Show($"تم نقل {WasteQuantity} من ({ItemName}) إلى التوالف");
            // Reselecting the item refills the editor with the quantity after the transfer.
            await ReloadAsync(EditId);
        });
    }

    /// <summary>
    /// CanExecute is HasSelection, so SelectedItem is non-null whenever the command is enabled.
    /// Settings are fetched on every print.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelection))]
    private Task PrintLabelAsync()
    {
        return RunAsync(async () =>
        {
            var settings = await _settings.GetAsync();
            _barcodePrinter.PrintItemLabel(SelectedItem!, settings);
        });
    }

    private bool HasSelection() => SelectedItem is not null;

    /// <summary>
    /// Exports Items, which is the currently filtered rows, not every loaded item.
    /// </summary>
    [RelayCommand]
    private Task ExportAsync()
    {
        var path = _dialogs.PickSaveFile(
            "تصدير المخزون", "ملف Excel (CSV)|*.csv",
            $"المخزون-{DateTime.Now:yyyy-MM-dd}.csv");
        // A cancelled file dialog returns null and nothing is written.
        if (path is null) return Task.CompletedTask;

        return RunAsync(async () =>
        {
            // The header ends with CRLF explicitly, while the data rows use AppendLine's
            // Environment.NewLine.
            var builder = new StringBuilder("الكود,الصنف,النوع,سعر الشراء,سعر البيع,الكمية,حد الطلب,المورد\r\n");
            foreach (var item in Items)
                builder.AppendLine($"{Escape(item.ItemCode)},{Escape(item.ItemName)},{item.ItemType.ToLabel()}," +
                                   $"{item.PurchasePrice},{item.SellingPrice},{item.Quantity},{item.MinQuantity},{Escape(item.Supplier?.SupplierName)}");
            // UTF8Encoding(true) writes a byte order mark at the start of the file.
            await File.WriteAllTextAsync(path, builder.ToString(), new UTF8Encoding(true));
            _snackbar.Show("تم تصدير المخزون");
        });
    }

    private async Task ReloadAsync(int? selectId = null)
    {
        IsBusy = true;
        try
        {
            await using var unitOfWork = _unitOfWorkFactory();
            var suppliers = await unitOfWork.Suppliers.GetAllAsync();
            var items = await unitOfWork.Inventory.GetAllAsync();
            await LoadModelsAsync();
            // The supplier id is captured before the list is rebuilt, then matched against the new
            // supplier objects. It falls back to NoSupplier when that supplier is gone.
            var selectedSupplierId = SelectedSupplier.Id;
            Suppliers.Clear();
            Suppliers.Add(NoSupplier);
            foreach (var supplier in suppliers.OrderBy(s => s.SupplierName))
                Suppliers.Add(supplier);
            SelectedSupplier = Suppliers.FirstOrDefault(s => s.Id == selectedSupplierId) ?? NoSupplier;
            // Attaches the Supplier objects so that filtering, export and the grid can read
            // supplier names. Supplier is null when SupplierId has no match.
            foreach (var item in items)
                item.Supplier = suppliers.FirstOrDefault(s => s.Id == item.SupplierId);
            _allItems = items.OrderBy(i => i.ItemName).ToList();
            // Tiles are computed from _allItems, so the search and low-stock filter do not affect
            // them.
            UpdateTiles();
            ApplyFilter();
            // A null selectId clears the selection. An id that is not among the filtered rows also
            // leaves the selection null.
            SelectedItem = selectId is null ? null : Items.FirstOrDefault(i => i.Id == selectId);
        }
        catch (Exception ex)
        {
            // Load failures are shown rather than thrown. IsBusy is still reset in the finally
            // block.
            _snackbar.Show("تعذر تحميل المخزون: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadModelsAsync()
    {
        var models = await _deviceModels.GetAllAsync();

        // لكل صنف قائمة الموديلات المتوافقة معه
        _compatibility = await _deviceModels.GetCompatibilityAsync();

        // Old choices are detached so that they no longer feed SelectedModels.
        foreach (var old in _allModelChoices)
            old.PropertyChanged -= OnModelChoiceChanged;

        _allModelChoices = models.Select(m => new ModelChoice(m)).ToList();
        foreach (var choice in _allModelChoices)
            choice.PropertyChanged += OnModelChoiceChanged;

        // SelectedModels still held the old objects. Callers restore the selection by id through
        // SelectModels.
        SelectedModels.Clear();
        ApplyModelFilter();
        OnPropertyChanged(nameof(CompatibilitySummary));
        OnPropertyChanged(nameof(ModelPickerText));
    }

    private void SelectModels(IReadOnlyCollection<int> modelIds)
    {
        // Sets every choice, so ids not in the set become unchecked and ids with no matching
        // choice are ignored.
        foreach (var choice in _allModelChoices)
            choice.IsSelected = modelIds.Contains(choice.Id);
    }

    private void OnModelChoiceChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only IsSelected changes matter. The Contains check keeps a choice from being added
        // twice, and SelectedModels keeps the order in which choices were checked.
        if (e.PropertyName != nameof(ModelChoice.IsSelected) || sender is not ModelChoice choice) return;
        if (choice.IsSelected && !SelectedModels.Contains(choice))
            SelectedModels.Add(choice);
        else if (!choice.IsSelected)
            SelectedModels.Remove(choice);
        OnPropertyChanged(nameof(CompatibilitySummary));
        OnPropertyChanged(nameof(ModelPickerText));
    }

    private void ApplyModelFilter()
    {
        // Filtering only changes what is listed. Choices hidden by the platform or the search text
        // keep their IsSelected state.
        var search = ModelSearchText.Trim();
        ModelChoices.Clear();
        foreach (var choice in _allModelChoices.Where(c =>
                     (SelectedPlatform == DevicePlatform.All || c.Platform == SelectedPlatform) &&
                     (search.Length == 0 || c.Name.Contains(search, StringComparison.OrdinalIgnoreCase))))
            ModelChoices.Add(choice);
    }

    /// <summary>
    /// Model ids with no loaded choice yield a null name, which OfType&lt;string&gt; drops.
    /// </summary>
    private IEnumerable<string> ModelNamesOf(InventoryItem item) =>
        (_compatibility.TryGetValue(item.Id, out var ids) ? ids : Array.Empty<int>())
        .Select(id => _allModelChoices.FirstOrDefault(c => c.Id == id)?.Name)
        .OfType<string>();

    /// <summary>
    /// An item passes when it meets the low-stock toggle and, if search text is given, matches it
    /// case-insensitively in its name, a compatible model name, its code or its supplier name.
    /// </summary>
    private void ApplyFilter()
    {
        var search = SearchText.Trim();
        IEnumerable<InventoryItem> filtered = _allItems.Where(i =>
            (!ShowLowStockOnly || i.IsLowStock) &&
            (search.Length == 0 ||
             i.ItemName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
             ModelNamesOf(i).Any(n => n.Contains(search, StringComparison.OrdinalIgnoreCase)) ||
             (i.ItemCode?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
             (i.Supplier?.SupplierName.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false)));

        // The id is captured before Items is cleared and then matched again. A row that was
        // filtered out leaves SelectedItem null, and the editor keeps its values because the
        // change handler ignores null.
        var selectedId = SelectedItem?.Id;
        Items.Clear();
        foreach (var item in filtered)
            Items.Add(item);
        SelectedItem = Items.FirstOrDefault(i => i.Id == selectedId);
    }

    private void UpdateTiles()
    {
        // أصناف الخدمة ليست سلعاً — لا تُقاس بمؤشرات المخزون
        var tracked = _allItems.Where(i => !i.IsService).ToList();
        // The count includes service items, but the other three tiles exclude them. For example,
        // quantities 3 at 1500 and 2 at 500 give a cost value of 5500.
        _countTile.Value = _allItems.Count.ToString("N0");
        _costTile.Value = tracked.Sum(i => i.Quantity * i.PurchasePrice)
                          .ToString("N0") + " د.ع";
        _saleTile.Value = tracked.Sum(i => i.Quantity * i.SellingPrice)
                          .ToString("N0") + " د.ع";
        _lowTile.Value = tracked.Count(i => i.IsLowStock).ToString("N0");
    }

    /// <summary>
    /// A BusinessRuleException shows its message as is. Any other exception is shown with a generic
    /// prefix.
    /// </summary>
    private async Task RunAsync(Func<Task> operation)
    {
        try
        {
            await operation();
        }
        catch (Core.Models.BusinessRuleException ex)
        {
            _snackbar.Show(ex.Message);
        }
        catch (Exception ex)
        {
            _snackbar.Show("تعذر إتمام العملية: " + ex.Message);
        }
    }

    /// <summary>
    /// Quotes the value and doubles any inner quotes, so ab"c becomes "ab""c". Null becomes an
    /// empty, unquoted field.
    /// </summary>
    private static string Escape(string? value) =>
        value is null ? string.Empty : "\"" + value.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Twelve digits of local time followed by a two-digit number from 10 to 99, for 14 characters
    /// in all.
    /// </summary>
    [RelayCommand]
    private void GenerateCode()
    {
        // كود فريد: الوقت ورقمان عشوائيان
        ItemCode = DateTime.Now.ToString("yyMMddHHmmss") + Random.Shared.Next(10, 100);
    }

    partial void OnModelSearchTextChanged(string value) => ApplyModelFilter();
    partial void OnSearchTextChanged(string value) => ApplyFilter();
    partial void OnShowLowStockOnlyChanged(bool value) => ApplyFilter();

    /// <summary>
    /// Null returns early, so clearing the selection leaves the editor as it was. Setting
    /// PurchasePrice and Quantity here also triggers SyncPaid.
    /// </summary>
    partial void OnSelectedItemChanged(InventoryItem? value)
    {
        if (value is null) return;
        EditId = value.Id;
        ItemName = value.ItemName;
        ItemCode = value.ItemCode ?? string.Empty;
        SelectedItemType = value.ItemType;
        SelectedPlatform = value.Platform;
        PurchasePrice = value.PurchasePrice;
        SellingPrice = value.SellingPrice;
        Quantity = value.Quantity;
        MinQuantity = value.MinQuantity;
        // The supplier is looked up by id in the current Suppliers list, falling back to
        // NoSupplier.
        SelectedSupplier = Suppliers.FirstOrDefault(s => s.Id == value.SupplierId) ?? NoSupplier;
        ItemNotes = value.Notes ?? string.Empty;
        WarrantyPeriod = value.WarrantyPeriod ?? string.Empty;
        WasteQuantity = 1;
        WasteReason = string.Empty;
        // Checks exactly the models recorded for this item in _compatibility, or none if it has no
        // entry.
        SelectModels(_compatibility.TryGetValue(value.Id, out var modelIds) ? modelIds : Array.Empty<int>());
    }

    /// <summary>
    /// ApplyModelFilter runs for every platform, including All, so the picker list always matches
    /// the new platform.
    /// </summary>
    partial void OnSelectedPlatformChanged(DevicePlatform value)
    {
        // المنصة المحددة تُسقِط الموديلات غير المناسبة
        if (value != DevicePlatform.All)
        {
            // ToList takes a snapshot first, because deselecting a choice changes SelectedModels
            // through OnModelChoiceChanged. Choosing the platform All keeps the existing
            // selection.
            foreach (var choice in _allModelChoices
                         .Where(c => c.IsSelected && c.Platform != value).ToList())
                choice.IsSelected = false;
        }
        ApplyModelFilter();
    }

    /// <summary>
    /// Keeps the paid amount following PurchaseValue unless it was edited manually.
    /// </summary>
    partial void OnPurchasePriceChanged(decimal value) => SyncPaid();
    partial void OnQuantityChanged(int value) => SyncPaid();

    partial void OnPaidToSupplierChanged(decimal value)
    {
        // Any change that does not come from SyncPaid counts as a manual edit.
        if (!_isSyncingPaid) _paidEditedManually = true;
    }
}
