/*
 * Shows one technician's account: a chosen date range is turned into a statement with totals, a
 * device list and a ledger, and the technician can be paid. LoadAsync fills the technician list
 * and restores the previous selection. A change of technician or period starts LoadStatementAsync.
 * The statement's rows are copied into the Devices and Ledger collections. After a payment dialog
 * is confirmed, LoadAsync runs again. The display strings are derived from Statement and are
 * re-announced whenever Statement is replaced.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;
using Dralarix.WPF.Infrastructure;
namespace Dralarix.WPF.ViewModels;
public partial class TechnicianAccountsViewModel : ObservableObject
{
    private const string Currency = " د.ع";

    private readonly ITechnicianAccountService _accounts;
    private readonly IDialogService _dialogs;
    private readonly ISnackbarService _snackbar;
    /// <summary>
    /// Counts statement loads started so far; each load compares its own number with this to tell
    /// whether a newer one has begun.
    /// </summary>
    private int _statementLoads;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PayCommand))]
    private TechnicianSummary? _selectedTechnician;

    [ObservableProperty]
    private ReportPeriodOption _selectedPeriod;

    [ObservableProperty]
    private DateTime? _fromDate;

    [ObservableProperty]
    private DateTime? _toDate;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatement), nameof(PeriodCommissionsText),
        nameof(PeriodPaymentsText), nameof(BalanceText), nameof(OpeningBalanceText),
        nameof(DevicesCount), nameof(BalanceCaption))]
    private TechnicianStatement? _statement;

    [ObservableProperty]
    private bool _isBusy;

    public ObservableCollection<TechnicianSummary> Technicians { get; } = new();

    public ObservableCollection<TechnicianDeviceRow> Devices { get; } = new();

    public ObservableCollection<TechnicianLedgerRow> Ledger { get; } = new();

    public IReadOnlyList<ReportPeriodOption> Periods { get; } =
    [
        new(ReportPeriod.Today,           "اليوم"),
        new(ReportPeriod.ThisWeek,        "هذا الأسبوع"),
        new(ReportPeriod.ThisMonth,       "هذا الشهر"),
        new(ReportPeriod.ThisYear,        "هذه السنة"),
        new(ReportPeriod.Custom,          "فترة مخصصة"),
    ];

    public TechnicianAccountsViewModel(ITechnicianAccountService accounts,
        IDialogService dialogs, ISnackbarService snackbar)
    {
        _accounts = accounts;
        _dialogs = dialogs;
        _snackbar = snackbar;
        // Assigns backing fields directly so that no change handler runs during construction;
        // Periods[2] is ThisMonth, and the dates below match it.
        _selectedPeriod = Periods[2];
        var today = DateTime.Today;
        _fromDate = new DateTime(today.Year, today.Month, 1);
        _toDate = today;
    }

    public bool IsCustomPeriod => SelectedPeriod.Period == ReportPeriod.Custom;

    public bool HasStatement => Statement is not null;

    public int DevicesCount => Statement?.Devices.Count ?? 0;

    public string PeriodCommissionsText =>
        (Statement?.PeriodCommissions ?? 0m).ToString("N0") + Currency;

    public string PeriodPaymentsText =>
        (Statement?.PeriodPayments ?? 0m).ToString("N0") + Currency;

    /// <summary>
    /// Shows the magnitude only; BalanceCaption carries the sign. For example, a closing balance of
    /// -5000 is shown as 5,000 with the caption for a negative balance.
    /// </summary>
    public string BalanceText => Math.Abs(Statement?.ClosingBalance ?? 0m).ToString("N0") + Currency;

    public string OpeningBalanceText => (Statement?.OpeningBalance ?? 0m).ToString("N0") + Currency;

    public string BalanceCaption =>
        (Statement?.ClosingBalance ?? 0m) < 0
            ? "مدفوع للفني زيادة عن عمولاته"
            : "الرصيد المتبقي للفني (الآن)";

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            // Keeps the current id so that the same technician can be reselected after the list is
            // rebuilt.
            var selectedId = SelectedTechnician?.Id;
            var list = await _accounts.GetTechniciansAsync();
            Technicians.Clear();
            foreach (var t in list)
            {
                Technicians.Add(t);
            }
            // Setting the property runs OnSelectedTechnicianChanged when the value changes, which
            // reloads the statement. An empty list yields null, and the load then clears the view.
            SelectedTechnician = Technicians.FirstOrDefault(t => t.Id == selectedId)
                ?? Technicians.FirstOrDefault();
        }
        catch (Exception ex)
        {
            _snackbar.Show("تعذر تحميل الفنيين: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private Task ApplyCustomPeriodAsync() => LoadStatementAsync();

    private bool CanPay() => SelectedTechnician is not null;

    [RelayCommand(CanExecute = nameof(CanPay))]
    private async Task PayAsync()
    {
        // Prefers the statement's technician, whose balance is the one being shown, while that
        // statement is the selected technician's (it is not while another one loads or after its
        // load failed); the null-forgiving fallback relies on CanPay requiring a selection.
        var technician = Statement?.Technician.Id == SelectedTechnician!.Id ? Statement.Technician : SelectedTechnician!;
        // A false dialog result means nothing was recorded, so both the message and the reload are
        // skipped.
        if (!_dialogs.ShowTechnicianPayment(technician))
        {
            return;
        }
        _snackbar.Show("سُجّل التسديد للفني (" + technician.Name + ")");
        // Reloading refreshes the technicians' balances and, through reselection, the statement.
        await LoadAsync();
    }

    private async Task LoadStatementAsync()
    {
        var technician = SelectedTechnician;
        // Incremented even on the clearing path below, so a load still in flight is discarded once
        // the selection is removed.
        var load = ++_statementLoads;
        if (technician is null || !FromDate.HasValue || !ToDate.HasValue)
        {
            Statement = null;
            Devices.Clear();
            Ledger.Clear();
            return;
        }

        try
        {
            var statement = await _accounts.GetStatementAsync(technician.Id, FromDate.Value, ToDate.Value);
            // The technician or the period may have changed while awaiting; a late result of an
            // earlier load is dropped so it cannot overwrite the newer one.
            if (load != _statementLoads)
            {
                return;
            }
            // If the call fails, the previous Statement and rows stay in place.
            Statement = statement;

            Devices.Clear();
            foreach (var d in statement.Devices)
            {
                Devices.Add(d);
            }
            Ledger.Clear();
            foreach (var row in statement.Ledger)
            {
                Ledger.Add(row);
            }
        }
        catch (BusinessRuleException ex)
        {
            // Rule violations are shown with their message as is; other errors get a prefix.
            _snackbar.Show(ex.Message);
        }
        catch (Exception ex)
        {
            _snackbar.Show("تعذر تحميل كشف حساب الفني: " + ex.Message);
        }
    }

    /// <summary>
    /// The task is not awaited; LoadStatementAsync catches its own failures.
    /// </summary>
    partial void OnSelectedTechnicianChanged(TechnicianSummary? value) => _ = LoadStatementAsync();

    partial void OnSelectedPeriodChanged(ReportPeriodOption value)
    {
        OnPropertyChanged(nameof(IsCustomPeriod));
        // A custom period keeps the user-entered dates, and ApplyCustomPeriodAsync loads them on
        // demand.
        if (value.Period == ReportPeriod.Custom)
        {
            return;
        }
        var today = DateTime.Today;
        // The week starts on Saturday: on Wednesday, (3 + 1) % 7 = 4, so the range goes back 4
        // days; on Saturday, (6 + 1) % 7 = 0. The default arm covers ThisYear.
        var (from, to) = value.Period switch
        {
            ReportPeriod.Today     => (today, today),
            ReportPeriod.ThisWeek  => (today.AddDays(-(((int)today.DayOfWeek + 1) % 7)), today),
            ReportPeriod.ThisMonth => (new DateTime(today.Year, today.Month, 1), today),
            _                      => (new DateTime(today.Year, 1, 1), today),
        };
        FromDate = from;
        ToDate = to;
        // Reloads once, after both dates are set, so the statement uses the full new range.
        _ = LoadStatementAsync();
    }
}
