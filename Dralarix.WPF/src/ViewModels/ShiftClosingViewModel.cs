/*
 * Runs the daily shift-closing screen. LoadAsync pulls the open shift's totals, its expenses and
 * the most recent HistorySize closings into bindable state. Every command that changes data goes
 * through RunAsync, which toggles IsBusy, turns exceptions into snackbar messages and then reloads
 * everything. Closing a shift or reprinting a past closing hands the ShiftClosing to Print, which
 * fetches settings and sends the report to the printer.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dralarix.Core.Entities;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;
using Dralarix.WPF.Infrastructure;
using System.Threading.Tasks;

namespace Dralarix.WPF.ViewModels;

/// <summary>تقفيل الوردية اليومية: إضافة المصروفات وإغلاق اليومية وطباعة التقرير.</summary>
public partial class ShiftClosingViewModel : ObservableObject
{
    /// <summary>
    /// Number of past closings requested from GetHistoryAsync on each load.
    /// </summary>
    private const int HistorySize = 30;
    private const string Action = "تقفيل الوردية";

    private readonly IShiftService _shifts;
    private readonly IUserSession _session;
    private readonly ISettingsService _settings;
    private readonly IReceiptPrintService _printer;
    private readonly IDialogService _dialogs;
    private readonly ISnackbarService _snackbar;

    [ObservableProperty]
    private ShiftClosing _openShift = new();

    [ObservableProperty]
    private decimal _expenseAmount;

    [ObservableProperty]
    private string _expenseDescription = string.Empty;

    [ObservableProperty]
    private string _closingNotes = string.Empty;

    [ObservableProperty]
    private ShiftClosing? _selectedClosing;

    /// <summary>
    /// Gates only the add-expense and close-shift commands through CanRun; deleting an expense and
    /// reprinting stay available while busy.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CloseShiftCommand), nameof(AddExpenseCommand))]
    private bool _isBusy;

    public ObservableCollection<ShopExpense> Expenses { get; } = new();

    public ObservableCollection<ShiftClosing> History { get; } = new();

    public ShiftClosingViewModel(
        IShiftService shifts,
        IUserSession session,
        ISettingsService settings,
        IReceiptPrintService printer,
        IDialogService dialogs,
        ISnackbarService snackbar)
    {
        _shifts = shifts;
        _session = session;
        _settings = settings;
        _printer = printer;
        _dialogs = dialogs;
        _snackbar = snackbar;
        // Field initializers run before this body, so the array holds the same four instances
        // whose Value text LoadAsync later rewrites.
        Tiles = new[] { _cashTile, _cardTile, _walletTile, _expensesTile };
    }

    public IReadOnlyList<StatCard> Tiles { get; }

    public string ShiftPeriod => $"منذ {OpenShift.OpenedAt:yyyy/MM/dd  HH:mm}";

    /// <summary>
    /// ShiftPeriod is computed from OpenShift, so its change must be raised by hand whenever a new
    /// snapshot replaces OpenShift.
    /// </summary>
    partial void OnOpenShiftChanged(ShiftClosing value) => OnPropertyChanged(nameof(ShiftPeriod));

    private readonly StatCard _cashTile = new("المقبوض نقداً", MaterialDesignThemes.Wpf.PackIconKind.CashPlus, "Accent.Income");
    private readonly StatCard _cardTile = new("بطاقات مصرفية", MaterialDesignThemes.Wpf.PackIconKind.CreditCard, "Status.InProgress");
    private readonly StatCard _walletTile = new("محافظ إلكترونية", MaterialDesignThemes.Wpf.PackIconKind.Wallet, "Status.AwaitingApproval");
    private readonly StatCard _expensesTile = new("المصروفات وسداد الموردين", MaterialDesignThemes.Wpf.PackIconKind.CartArrowDown, "Status.Cancelled");

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            var snapshot = await _shifts.GetOpenShiftAsync();
            OpenShift = snapshot.Totals;

            _cashTile.Value = $"{snapshot.Totals.CashTotal:N0} د.ع";
            _cardTile.Value = $"{snapshot.Totals.CardTotal:N0} د.ع";
            _walletTile.Value = $"{snapshot.Totals.WalletTotal:N0} د.ع";
            _expensesTile.Value = $"{snapshot.Totals.TotalOut:N0} د.ع";

            // Collections are cleared and refilled in place so bindings keep the same instances;
            // if GetHistoryAsync then fails, Expenses shows the new data while History stays
            // empty.
            Expenses.Clear();
            foreach (var expense in snapshot.Expenses)
            {
                Expenses.Add(expense);
            }

            History.Clear();
            var closings = await _shifts.GetHistoryAsync(HistorySize);
            foreach (var closing in closings)
            {
                History.Add(closing);
            }
        }
        catch (Exception ex)
        {
            _snackbar.Show("تعذر تحميل بيانات الوردية: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanRun() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanRun))]
    private Task AddExpenseAsync()
        => RunAsync(async () =>
        {
            _session.Demand(u => u.CanCloseShift, Action);
            await _shifts.AddExpenseAsync(ExpenseAmount, ExpenseDescription, _session.UserName);
            // The message is built before the fields are reset, so it still shows the entered
            // description and amount.
            _snackbar.Show($"سُجّل مصروف ({ExpenseDescription.Trim()}) بمبلغ {ExpenseAmount:N0} د.ع");
            ExpenseAmount = decimal.Zero;
            ExpenseDescription = string.Empty;
        });

    [RelayCommand]
    private Task DeleteExpenseAsync(ShopExpense? expense)
    {
        // A null argument or a declined confirmation returns without setting IsBusy or reloading.
        if (expense is null || !_dialogs.Confirm(
                $"حذف المصروف ({expense.Description}) بمبلغ {expense.Amount:N0} د.ع؟",
                "تأكيد الحذف"))
        {
            return Task.CompletedTask;
        }

        return RunAsync(async () =>
        {
            _session.Demand(u => u.CanCloseShift, Action);
            await _shifts.DeleteExpenseAsync(expense.Id);
            _snackbar.Show("تم حذف المصروف");
        });
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private Task CloseShiftAsync()
    {
        // The figures in the prompt come from the last LoadAsync snapshot, not from a fresh query.
        if (!_dialogs.Confirm(
                $"سيتم إغلاق اليومية وتسجيلها في الأرشيف:\n" +
                $"المقبوضات {OpenShift.TotalReceived:N0} د.ع • المصروفات {OpenShift.TotalOut:N0} د.ع • صافي النقد {OpenShift.NetCash:N0} د.ع\n" +
                $"ويبدأ صندوق جديد من الصفر. هل تريد المتابعة؟",
                "إغلاق اليومية"))
        {
            return Task.CompletedTask;
        }

        return RunAsync(async () =>
        {
            _session.Demand(u => u.CanCloseShift, Action);

            var closing = await _shifts.CloseShiftAsync(_session.UserName, ClosingNotes);
            // Notes are cleared only after CloseShiftAsync returns, so a failed close keeps what
            // the user typed.
            ClosingNotes = string.Empty;
            _snackbar.Show($"تم إغلاق اليومية رقم {closing.Id} — صافي النقد {closing.NetCash:N0} د.ع");
            // Print is not awaited: its errors are caught and shown inside Print, so they never
            // reach RunAsync's handlers, and the reload may start while printing is still under
            // way.
            Print(closing);
        });
    }

    [RelayCommand]
    private void ReprintClosing(ShiftClosing? closing)
    {
        if (closing is not null)
        {
            Print(closing);
        }
    }

    private async void Print(ShiftClosing closing)
    {
        try
        {
            var settings = await _settings.GetAsync();
            _printer.PrintShiftReport(closing, settings);
        }
        catch (Exception ex)
        {
            _snackbar.Show("تعذرت طباعة تقرير الوردية: " + ex.Message);
        }
    }

    /// <summary>
    /// A BusinessRuleException shows its own message, any other exception gets a generic prefix,
    /// and IsBusy is reset before LoadAsync runs.
    /// </summary>
    private async Task RunAsync(Func<Task> operation)
    {
        IsBusy = true;
        try
        {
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
        finally
        {
            IsBusy = false;
        }

        // Runs after success and failure alike, so the screen reflects the service state either
        // way; LoadAsync sets IsBusy again for its own duration.
        await LoadAsync();
    }
}
