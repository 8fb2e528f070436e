/*
 * Runs a supplier screen that caches every supplier from a fresh unit of work, shows a
 * search-filtered subset, binds an edit card to the selected supplier and lists that supplier's
 * transactions. Reloading refreshes the cache and the three summary tiles, reapplies the filter
 * and reselects by Id. Selecting a supplier copies its fields into the card and starts a
 * transaction fetch. Save, delete and payment go through the supplier service inside RunAsync, so
 * exceptions become snackbar messages, and then reload. EditId is the shared key: zero means a
 * new, unsaved supplier and disables the delete, payment and statement commands.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;
using Dralarix.WPF.Infrastructure;
using Dralarix.WPF.Navigation;

namespace Dralarix.WPF.ViewModels
{
    /// <summary>قسم الموردين: قائمة + بطاقة المورد + كشف حسابه (دفتر ذمم الموردين).</summary>
    public partial class SuppliersViewModel : ObservableObject, IHotkeySave, ISearchHost
    {
        /// <summary>
        /// The factory is called once per load, so each read uses its own unit of work, which is
        /// disposed when that load ends.
        /// </summary>
        private readonly Func<IUnitOfWork> _unitOfWorkFactory;
        private readonly ISupplierService _suppliers;
        private readonly IDialogService _dialogs;
        private readonly ISnackbarService _snackbar;

        /// <summary>
        /// Tile values are written only by ReloadAsync and are left unchanged when a reload fails.
        /// </summary>
        private readonly StatCard _countTile = new("عدد الموردين", PackIconKind.AccountGroup, "Accent.Total");
        private readonly StatCard _payableTile = new("مستحقات للموردين", PackIconKind.CashMinus, "Status.Cancelled");
        private readonly StatCard _creditTile = new("أرصدة لنا عند الموردين", PackIconKind.CashPlus, "Status.Repaired");

        /// <summary>
        /// Holds the full, name-sorted result of the last successful reload. ApplyFilter rebuilds
        /// Suppliers from it, and it stays empty until the first reload succeeds.
        /// </summary>
        private List<Supplier> _allSuppliers = new();

        [ObservableProperty] private string _searchText = string.Empty;
        [ObservableProperty] private Supplier? _selectedSupplier;

        // بطاقة المورد
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsEditing))]
        [NotifyPropertyChangedFor(nameof(EditorTitle))]
        [NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
        [NotifyCanExecuteChangedFor(nameof(PayDebtCommand))]
        [NotifyCanExecuteChangedFor(nameof(ShowStatementCommand))]
        private int _editId;
        [ObservableProperty] private string _supplierName = string.Empty;
        [ObservableProperty] private string _phone = string.Empty;
        [ObservableProperty] private string _address = string.Empty;
        [ObservableProperty] private string _supplierNotes = string.Empty;
        /// <summary>
        /// Copied from the selected supplier for display and the payment check. SaveAsync does not
        /// send it, so only the service changes a balance.
        /// </summary>
        [ObservableProperty] private decimal _currentBalance;

        // تسديد دفعة
        [ObservableProperty] private decimal _paymentAmount;
        [ObservableProperty] private string _paymentNotes = string.Empty;

        [ObservableProperty] private bool _isBusy;

        public ObservableCollection<Supplier> Suppliers { get; } = new();
        public ObservableCollection<SupplierTransaction> Transactions { get; } = new();
        public IReadOnlyList<StatCard> Tiles { get; }

        public SuppliersViewModel(Func<IUnitOfWork> unitOfWorkFactory, ISupplierService suppliers,
            IDialogService dialogs, ISnackbarService snackbar)
        {
            _unitOfWorkFactory = unitOfWorkFactory;
            _suppliers = suppliers;
            _dialogs = dialogs;
            _snackbar = snackbar;
            Tiles = new[] { _countTile, _payableTile, _creditTile };
        }

        /// <inheritdoc />
        public void SaveFromHotkey() => SaveCommand.Execute(null);

        /// <summary>
        /// Also serves as CanExecute for three commands. The attributes on EditId re-query them
        /// whenever it changes.
        /// </summary>
        public bool IsEditing => EditId != 0;
        public string EditorTitle => IsEditing ? "بطاقة المورد" : "مورد جديد";

        // ----- الأوامر -----

        [RelayCommand]
        private Task LoadAsync() => ReloadAsync(SelectedSupplier?.Id);

        [RelayCommand]
        private void NewSupplier()
        {
            // OnSelectedSupplierChanged ignores null, so clearing the selection alone would leave
            // the old values on the card; each field is reset here instead.
            SelectedSupplier = null;
            EditId = 0;
            SupplierName = string.Empty;
            Phone = string.Empty;
            Address = string.Empty;
            SupplierNotes = string.Empty;
            CurrentBalance = 0;
            Transactions.Clear();
        }

        [RelayCommand]
        private Task SaveAsync() => RunAsync(async () =>
        {
            // Id = EditId, so zero means a new supplier and any other value updates the existing
            // card. The saved entity's Id is used for reselection so a new record becomes the
            // selected one; it is also kept as EditId, so a new record hidden by the search text
            // is updated, not added again, by the next save.
            var saved = await _suppliers.SaveSupplierAsync(new Supplier
            {
                Id = EditId,
                SupplierName = SupplierName,
                Phone = Phone,
                Address = Address,
                Notes = SupplierNotes
            });
            EditId = saved.Id;

            _snackbar.Show($"تم حفظ المورد ({saved.SupplierName})");
            await ReloadAsync(saved.Id);
        });

        [RelayCommand(CanExecute = nameof(IsEditing))]
        private Task DeleteAsync()
        {
            // If the user declines, a completed task is returned before RunAsync, so nothing is
            // deleted or reloaded.
            if (!_dialogs.Confirm($"سيتم حذف المورد ({SupplierName}) نهائياً. هل أنت متأكد؟", "تأكيد الحذف"))
                return Task.CompletedTask;

            return RunAsync(async () =>
            {
                await _suppliers.DeleteSupplierAsync(EditId);
                _snackbar.Show("تم حذف المورد");
                // Resetting the card first sets EditId to zero, and ReloadAsync without an Id
                // leaves nothing selected, so the deleted supplier cannot be reselected.
                NewSupplier();
                await ReloadAsync();
            });
        }

        [RelayCommand(CanExecute = nameof(IsEditing))]
        private Task PayDebtAsync() => RunAsync(async () =>
        {
            // دفعة أكبر من الباقي تزيد رصيدنا عنده: تأكيد لكشف سهو إدخال
            if (PaymentAmount > CurrentBalance && CurrentBalance > 0)
            {
                // Example: balance 100,000 and payment 150,000 prompts, because 50,000 would
                // become our credit. A zero or negative balance never prompts.
                if (!_dialogs.Confirm(
                        $"المبلغ ({PaymentAmount:N0} د.ع) أكبر من الباقي للمورد ({CurrentBalance:N0} د.ع)، " +
                        "وسيصبح الفرق رصيداً لنا عنده. متابعة؟",
                        "تسديد دفعة"))
                    return;
            }

            // Recorded as a cash payment with no invoice number. Blank or whitespace notes are
            // replaced by a default text.
            await _suppliers.AddTransactionAsync(EditId, SupplierTransactionType.CashPayment, PaymentAmount, invoiceNumber: null,
                notes: string.IsNullOrWhiteSpace(PaymentNotes) ? "تسديد دفعة من الحساب" : PaymentNotes);

            _snackbar.Show($"تم تسديد {PaymentAmount:N0} د.ع للمورد ({SupplierName})");
            // Cleared only after the service call succeeds. If it throws, RunAsync shows the error
            // and the entered amount stays for a retry.
            PaymentAmount = 0;
            PaymentNotes = string.Empty;
            // The reload re-reads balances, so CurrentBalance shows the effect of the payment.
            await ReloadAsync(EditId);
        });

        [RelayCommand(CanExecute = nameof(IsEditing))]
        private void ShowStatement() => _dialogs.ShowSupplierStatement(EditId);

        partial void OnSearchTextChanged(string value) => ApplyFilter();

        partial void OnSelectedSupplierChanged(Supplier? value)
        {
            // Null comes from NewSupplier or from the filter hiding the selection. The card keeps
            // its values, so it can show a supplier that is not in the visible list.
            if (value is null)
                return;

            EditId = value.Id;
            SupplierName = value.SupplierName;
            Phone = value.Phone ?? string.Empty;
            Address = value.Address ?? string.Empty;
            SupplierNotes = value.Notes ?? string.Empty;
            CurrentBalance = value.CurrentBalance;

            _ = LoadTransactionsAsync(value.Id); // حدث واجهة: أي فشل يُعالج داخل الدالة
        }

        /// <summary>يحمّل آخر حركات المورد لعرضها في لوحة الكشف.</summary>
        private async Task LoadTransactionsAsync(int supplierId)
        {
            try
            {
                await using var unitOfWork = _unitOfWorkFactory();
                // The fetch yields, so the user may pick another supplier meanwhile. Example:
                // select A, then B; A's rows arrive after EditId holds B's Id and are dropped.
                var rows = await unitOfWork.SupplierTransactions.FindAsync(t => t.SupplierId == supplierId);
                if (EditId != supplierId)
                    return; // اختيار تغيّر أثناء الجلب

                Transactions.Clear();
                // Newest first; rows with the same date are ordered by the higher Id first.
                foreach (var transaction in rows
                             .OrderByDescending(t => t.TransactionDate)
                             .ThenByDescending(t => t.Id))
                {
                    Transactions.Add(transaction);
                }
            }
            catch (Exception ex)
            {
                _snackbar.Show($"تعذر تحميل كشف الحساب: {ex.Message}");
            }
        }

        private async Task ReloadAsync(int? selectId = null)
        {
            IsBusy = true;
            try
            {
                await using var unitOfWork = _unitOfWorkFactory();
                var all = (await unitOfWork.Suppliers.GetAllAsync()).OrderBy(s => s.SupplierName).ToList();
                _allSuppliers = all;

                // Example: balances 50,000, -20,000 and 0 give a count of 3, payable 50,000 and
                // credit 20,000, because negative balances are negated before summing.
                _countTile.Value = all.Count.ToString("N0");
                _payableTile.Value = all.Where(s => s.CurrentBalance > 0).Sum(s => s.CurrentBalance).ToString("N0") + " د.ع";
                _creditTile.Value = all.Where(s => s.CurrentBalance < 0).Sum(s => -s.CurrentBalance).ToString("N0") + " د.ع";

                ApplyFilter();
                // If the requested supplier is hidden by the current search, FirstOrDefault yields
                // null and the card keeps its previous values.
                SelectedSupplier = selectId.HasValue ? Suppliers.FirstOrDefault(s => s.Id == selectId.Value) : null;
            }
            catch (Exception ex)
            {
                _snackbar.Show($"تعذر تحميل الموردين: {ex.Message}");
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void ApplyFilter()
        {
            // An empty or whitespace search keeps everyone. Names match case-insensitively, phones
            // match with ordinal comparison, and a null phone never matches.
            var search = SearchText.Trim();
            // Captured before the list is rebuilt, so the selection can be found again among the
            // refreshed items.
            var selectedId = SelectedSupplier?.Id;

            Suppliers.Clear();
            foreach (var supplier in _allSuppliers.Where(s =>
                         search.Length == 0 ||
                         s.SupplierName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                         (s.Phone?.Contains(search) ?? false)))
            {
                Suppliers.Add(supplier);
            }

            // Matching by Id also picks up the new instance after a reload. That instance differs
            // from the old one, so the card and transactions are refreshed from it.
            SelectedSupplier = Suppliers.FirstOrDefault(s => s.Id == selectedId);
        }

        /// <summary>
        /// BusinessRuleException messages are shown unchanged. Any other exception gets a generic
        /// prefix. Both are swallowed, so a command never faults.
        /// </summary>
        private async Task RunAsync(Func<Task> operation)
        {
            try
            {
                await operation();
            }
            catch (BusinessRuleException ex) // قاعدة عمل: رسالة ودّية دون تعطل
            {
                _snackbar.Show(ex.Message);
            }
            catch (Exception ex)
            {
                _snackbar.Show($"تعذر إتمام العملية: {ex.Message}");
            }
        }
    }
}
