/*
 * Backs a purchase-order screen that lists orders, shows the selected order's lines as editable
 * rows and saves quantity edits after a pause in typing. Each row's Quantity change reaches
 * OnLineChanged, which starts a per-line delayed save tracked in _pendingSaves; a newer edit to
 * the same line cancels the older wait. Every action that changes an order flushes those waiting
 * saves first, runs through RunAsync for the permission check and error reporting, then reloads
 * the list. Reloading resets SelectedOrder, which rebuilds Lines from the chosen order's entities.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;
using Dralarix.WPF.Infrastructure;

namespace Dralarix.WPF.ViewModels
{
    /// <summary>
    /// سطر قابل التحرير في طلب الشراء.
    /// </summary>
    public partial class PurchaseLineRow : ObservableObject
    {
        /// <summary>
        /// Copies the entity's values once; only Quantity changes afterwards. A line whose Item is
        /// null gets a fallback name and zero stock and minimum quantities.
        /// </summary>
        public PurchaseLineRow(PurchaseOrderLine line)
        {
            Id = line.Id;
            ItemName = line.Item?.ItemName ?? "صنف محذوف";
            CurrentQuantity = line.Item?.Quantity ?? 0;
            MinQuantity = line.Item?.MinQuantity ?? 0;
            UnitCost = line.UnitCost;
            _quantity = line.Quantity;
        }

        public int Id { get; }

        public string ItemName { get; }

        /// <summary>الكمية الحالية للصنف في المخزن.</summary>
        public int CurrentQuantity { get; }

        public int MinQuantity { get; }

        public decimal UnitCost { get; }

        /// <summary>
        /// The generated Quantity setter also raises a change for Total, so a bound total refreshes
        /// with each edit.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Total))]
        private int _quantity;

        /// <summary>
        /// For example, 3 units at a UnitCost of 12.50 give 37.50.
        /// </summary>
        public decimal Total => Quantity * UnitCost;
    }

    /// <summary>
    /// شاشة طلبات الشراء: قائمة الطلبات، وتفاصيل الطلب المحدد مع تحرير الكميات
    /// والحفظ التلقائي بعد توقف عن الكتابة.
    /// </summary>
    public partial class PurchaseOrdersViewModel : ObservableObject
    {
        private readonly IPurchasingService _purchasing;
        private readonly IUserSession _session;
        private readonly IDialogService _dialogs;
        private readonly ISnackbarService _snackbar;
        private readonly IWhatsAppService _whatsApp;
        private readonly ISettingsService _settings;

        /// <summary>مهلة الصمت بعد آخر تغيير قبل الحفظ: تحمي قاعدة البيانات من الطلبات المتتابعة.</summary>
        private static readonly TimeSpan QuantitySaveDelay = TimeSpan.FromMilliseconds(600);

        /// <summary>
        /// Holds at most one waiting save per line Id. An entry is removed when its save finishes,
        /// when it is cancelled by a newer edit, or when it is flushed.
        /// </summary>
        private readonly Dictionary<int, CancellationTokenSource> _pendingSaves = new();

        public PurchaseOrdersViewModel(IPurchasingService purchasing, IDialogService dialogs, ISnackbarService snackbar, IUserSession session,
            IWhatsAppService whatsApp, ISettingsService settings)
        {
            _whatsApp = whatsApp;
            _settings = settings;
            _session = session;
            _purchasing = purchasing;
            _dialogs = dialogs;
            _snackbar = snackbar;
        }

        public ObservableCollection<PurchaseOrder> Orders { get; } = new();

        public ObservableCollection<PurchaseLineRow> Lines { get; } = new();

        /// <summary>
        /// Changing the selection refreshes the dependent flags and re-evaluates whether the three
        /// order commands can run.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsDraft))]
        [NotifyPropertyChangedFor(nameof(HasSelection))]
        [NotifyPropertyChangedFor(nameof(CanEditQuantities))]
        [NotifyCanExecuteChangedFor(nameof(SendToSupplierCommand))]
        [NotifyCanExecuteChangedFor(nameof(CloseOrderCommand))]
        [NotifyCanExecuteChangedFor(nameof(DeleteDraftCommand))]
        private PurchaseOrder? _selectedOrder;

        [ObservableProperty]
        private decimal _selectedTotal;

        [ObservableProperty]
        private bool _isBusy;

        public bool HasSelection => SelectedOrder is not null;

        public bool IsDraft => SelectedOrder?.Status == PurchaseOrderStatus.Draft;

        private bool IsOpen => SelectedOrder is not null && SelectedOrder.Status != PurchaseOrderStatus.Closed;

        /// <summary>التحرير متاح ما دام الطلب غير مغلق.</summary>
        public bool CanEditQuantities => IsOpen;

        /// <summary>
        /// Reload keeps the current order selected when it still exists.
        /// </summary>
        [RelayCommand]
        private async Task LoadAsync()
        {
            // Pending quantity edits are saved first, so the reloaded rows do not show the old
            // quantities.
            await FlushPendingSavesAsync();
            await ReloadAsync(SelectedOrder?.Id);
        }

        /// <summary>
        /// Runs through RunAsync, so it needs the inventory-edit permission and always reloads
        /// afterwards, even when it fails.
        /// </summary>
        [RelayCommand(CanExecute = nameof(IsOpen))]
        private Task SendToSupplierAsync() => RunAsync(async () =>
        {
            // Pending quantity edits are saved before the status changes and the reload, so the
            // reloaded rows show the quantities sent.
            await FlushPendingSavesAsync();
            var order = SelectedOrder!;
            // Lines mirrors the selected order, so an order with no lines is rejected before any
            // message or status change.
            if (Lines.Count == 0)
            {
                throw new BusinessRuleException("الطلب لا يحتوي على قطع لإرسالها");
            }

            var phone = order.Supplier?.Phone;
            var message = BuildSupplierMessage(order, (await _settings.GetAsync()).CompanyName);
            // Each of the three branches leaves a message for the snackbar, and in each the status
            // change below still runs. A missing phone number, a missing WhatsApp permission and a
            // failed send all leave the order marked as sent.
            string result;
            if (string.IsNullOrWhiteSpace(phone))
            {
                result = "المورد بلا رقم هاتف: سُجّل الطلب كمُرسل، أرسله له يدوياً";
            }
            else if (!_session.Can(u => u.CanSendWhatsApp))
            {
                result = "لا تملك صلاحية الواتساب: سُجّل الطلب كمُرسل دون إرسال رسالة";
            }
            else
            {
                var sent = await _whatsApp.SendAsync(phone, message);
                result = sent
                    ? "أُرسل الطلب عبر الواتساب إلى " + order.Supplier!.SupplierName
                    : "تعذر إرسال الواتساب (راجع الإشعار)؛ سُجّل الطلب كمُرسل";
            }

            // Only a draft moves to Ordered; sending an order that is already Ordered changes no
            // status and only sends the message again.
            if (order.Status == PurchaseOrderStatus.Draft)
            {
                await _purchasing.SetStatusAsync(order.Id, PurchaseOrderStatus.Ordered);
            }
            _snackbar.Show(result);
        });

        [RelayCommand(CanExecute = nameof(IsOpen))]
        private Task CloseOrderAsync() => RunAsync(async () =>
        {
            await FlushPendingSavesAsync();
            // The dialog performs the receiving itself. A true result is taken as success and only
            // triggers the confirmation message; the reload in RunAsync then refreshes the order.
            if (_dialogs.ShowReceiveOrder(SelectedOrder!))
            {
                _snackbar.Show($"تم استلام طلب الشراء رقم {SelectedOrder!.Id}: دخلت القطع المخزن وسُجلت الفاتورة في حساب المورد");
            }
        });

        /// <summary>نص رسالة الطلب المرسلة إلى المورد.</summary>
        private string BuildSupplierMessage(PurchaseOrder order, string companyName)
        {
            var shopName = string.IsNullOrWhiteSpace(companyName) ? "مركزنا" : companyName.Trim();
            var supplier = order.Supplier;
            var greeting = supplier is not null ? "مرحباً " + supplier.SupplierName + "،" : "مرحباً،";
            // Rows with a quantity of zero or less are left out, so lines set to 0 do not appear
            // in the message even though they remain on the order.
            var items = string.Join("\n", Lines.Where(l => l.Quantity > 0).Select(l => $"• {l.ItemName} × {l.Quantity}"));
            return $"{greeting}\nنرجو تجهيز الطلبية التالية لـ {shopName}:\n{items}\n\nرقم الطلب: {order.Id}\nشكراً لتعاونكم.";
        }

        [RelayCommand(CanExecute = nameof(IsDraft))]
        private Task DeleteDraftAsync()
        {
            var order = SelectedOrder!;
            // The confirmation comes before RunAsync, so declining skips both the permission check
            // and the reload.
            if (!_dialogs.Confirm($"سيتم حذف مسودة طلب الشراء رقم {order.Id}. الأصناف التي ما زالت تحت حد الطلب ستعود في مسودة جديدة.\nهل أنت متأكد؟", "تأكيد الحذف"))
            {
                return Task.CompletedTask;
            }
            return RunAsync(async () =>
            {
                await _purchasing.DeleteDraftAsync(order.Id);
                _snackbar.Show("تم حذف المسودة");
            });
        }

        private Task SetStatusAsync(PurchaseOrderStatus status, string message) => RunAsync(async () =>
        {
            await _purchasing.SetStatusAsync(SelectedOrder!.Id, status);
            _snackbar.Show(message);
        });

        /// <summary>
        /// Handlers are detached from the old rows before they are dropped, so edits to stale rows
        /// can no longer trigger saves. A null selection leaves Lines empty and the total at zero.
        /// </summary>
        partial void OnSelectedOrderChanged(PurchaseOrder? value)
        {
            foreach (var row in Lines)
            {
                row.PropertyChanged -= OnLineChanged;
            }
            Lines.Clear();

            foreach (var line in value?.Lines ?? new List<PurchaseOrderLine>())
            {
                var row = new PurchaseLineRow(line);
                row.PropertyChanged += OnLineChanged;
                Lines.Add(row);
            }

            SelectedTotal = Lines.Sum(l => l.Total);
        }

        /// <summary>
        /// Recomputes the order total on every row change. Only Quantity changes on an order that
        /// is not closed schedule a save, and the save task is not awaited.
        /// </summary>
        private void OnLineChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            SelectedTotal = Lines.Sum(l => l.Total);
            if (e.PropertyName == nameof(PurchaseLineRow.Quantity) && sender is PurchaseLineRow row && CanEditQuantities)
            {
                _ = AutoSaveQuantityAsync(row);
            }
        }

        private async Task AutoSaveQuantityAsync(PurchaseLineRow row)
        {
            // A second edit within the delay cancels the first wait. For edits 0.3 seconds apart
            // on the same line, only the second one saves, 0.6 seconds after it.
            if (_pendingSaves.Remove(row.Id, out var running))
            {
                running.Cancel();
            }

            var pending = new CancellationTokenSource();
            _pendingSaves[row.Id] = pending;
            try
            {
                await Task.Delay(QuantitySaveDelay, pending.Token);
                await SaveQuantityAsync(row);
            }
            catch (OperationCanceledException)
            {
                // استُبدل بطلب أحدث: الحفظ للثاني وحده
            }
            finally
            {
                // The entry is removed only if it still belongs to this call. A cancelled call
                // must not delete the newer call's entry, which was stored under the same Id.
                if (_pendingSaves.TryGetValue(row.Id, out var current) && ReferenceEquals(current, pending))
                {
                    _pendingSaves.Remove(row.Id);
                }
            }
        }

        /// <summary>
        /// Errors are shown on the snackbar and never rethrown, so a failed save neither stops a
        /// flush nor breaks the action that follows it.
        /// </summary>
        private async Task SaveQuantityAsync(PurchaseLineRow row)
        {
            try
            {
                // The permission check is repeated on every save because autosave does not pass
                // through RunAsync.
                _session.Demand(u => u.CanEditInventory, "تعديل طلبات الشراء");
                await _purchasing.UpdateLineQuantityAsync(row.Id, row.Quantity);

                // الكيان المحمل في الواجهة يتبع الكمية المحفوظة.
                var orderLine = SelectedOrder?.Lines.FirstOrDefault(l => l.Id == row.Id);
                if (orderLine is not null)
                {
                    orderLine.Quantity = row.Quantity;
                }
            }
            catch (BusinessRuleException ex)
            {
                _snackbar.Show(ex.Message);
            }
            catch (Exception ex)
            {
                _snackbar.Show("تعذر حفظ الكمية: " + ex.Message);
            }
        }

        /// <summary>يحفظ كل تغيير لم تنقضِ مهلة الصمت له بعد قبل تنفيذ أي فعل يغير حالة الطلب.</summary>
        private async Task FlushPendingSavesAsync()
        {
            // Iterates a snapshot because entries are removed during the loop. Each waiting save
            // is cancelled and then run at once, one line after another. A line that is no longer
            // in Lines is dropped without being saved.
            foreach (var (lineId, pending) in _pendingSaves.ToList())
            {
                pending.Cancel();
                _pendingSaves.Remove(lineId);
                var row = Lines.FirstOrDefault(l => l.Id == lineId);
                if (row is not null)
                {
                    await SaveQuantityAsync(row);
                }
            }
        }

        private async Task RunAsync(Func<Task> operation)
        {
            // The Id is captured first because the operation may change SelectedOrder, and the
            // reload should return to the same order.
            var selectedId = SelectedOrder?.Id;
            try
            {
                _session.Demand(u => u.CanEditInventory, "تعديل طلبات الشراء");
                await operation();
            }
            catch (BusinessRuleException ex)
            {
                _snackbar.Show(ex.Message);
            }
            catch (Exception ex)
            {
                _snackbar.Show("تعذر إتمام العملية: " + ex.Message);
            }

            // Runs after success and after failure alike, so the screen always reflects the stored
            // state.
            await ReloadAsync(selectedId);
        }

        private async Task ReloadAsync(int? selectId)
        {
            IsBusy = true;
            try
            {
                var orders = await _purchasing.GetOrdersAsync();
                Orders.Clear();
                foreach (var order in orders)
                {
                    Orders.Add(order);
                }
                // Assigning SelectedOrder rebuilds Lines through OnSelectedOrderChanged. If the
                // previous order no longer exists, the first order is selected; if the list is
                // empty, the selection becomes null.
                SelectedOrder = Orders.FirstOrDefault(o => o.Id == selectId) ?? Orders.FirstOrDefault();
            }
            catch (Exception ex)
            {
                _snackbar.Show("تعذر تحميل طلبات الشراء: " + ex.Message);
            }
            finally
            {
                // IsBusy is cleared even when loading fails; on failure, Orders and the selection
                // keep whatever state they had reached.
                IsBusy = false;
            }
        }
    }
}
