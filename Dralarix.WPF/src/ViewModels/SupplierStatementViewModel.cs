/*
 * Shows one supplier's account statement. LoadAsync fetches a SupplierStatement, copies its rows
 * newest-first into Rows, and raises change notifications for the totals and captions, all of
 * which are computed from Statement on each read. PrintAsync sends the loaded statement to the
 * printer, and Close raises CloseRequested for the hosting view. Load and print failures are
 * written to ErrorMessage instead of propagating.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;
using System.Collections.ObjectModel;
using System.Linq;

namespace Dralarix.WPF.ViewModels;

/// <summary>عارض كشف حساب مورد: الفواتير والدفعات ورصيد ما لنا عنده.</summary>
public partial class SupplierStatementViewModel : ObservableObject
{
    private readonly ISupplierService _suppliers;
    private readonly IReceiptPrintService _printer;
    private readonly ISettingsService _settings;

    [ObservableProperty]
    private SupplierStatement? _statement;

    [ObservableProperty]
    private string? _errorMessage;

    public ObservableCollection<SupplierStatementRow> Rows { get; } = new();

    public SupplierStatementViewModel(
        ISupplierService suppliers,
        IReceiptPrintService printer,
        ISettingsService settings)
    {
        _suppliers = suppliers;
        _printer = printer;
        _settings = settings;
    }

    /// <summary>يُطلق عند طلب إغلاق العارض.</summary>
    public event EventHandler? CloseRequested;

    public string Title => Statement is null
        ? "كشف حساب مورد"
        : "كشف حساب: " + Statement.SupplierName;

    /// <summary>
    /// Sums the statement's own rows, so the reversed Rows collection does not affect the totals;
    /// with no statement loaded both totals are zero.
    /// </summary>
    public decimal TotalDebit => Statement?.Rows.Sum(r => r.Debit) ?? decimal.Zero;

    public decimal TotalCredit => Statement?.Rows.Sum(r => r.Credit) ?? decimal.Zero;

    /// <summary>موجب: لنا ذمة عند المورد (ديون علينا) • سالب: رصيد لنا عنده.</summary>
    public decimal ClosingBalance => Statement?.ClosingBalance ?? decimal.Zero;

    public decimal OpeningBalance => Statement?.OpeningBalance ?? decimal.Zero;

    /// <summary>
    /// A zero opening balance, which is also the value before any load, counts as having none.
    /// </summary>
    public bool HasOpeningBalance => OpeningBalance != decimal.Zero;

    /// <summary>
    /// A zero balance falls into the first caption; for example, a ClosingBalance of -1500 selects
    /// the second.
    /// </summary>
    public string BalanceCaption => ClosingBalance >= decimal.Zero
        ? "الباقي بذمتنا (ديون للمورد)"
        : "رصيد لنا عند المورد";

    /// <summary>يحمّل كشف الحساب للمورد المحدد.</summary>
    public async Task LoadAsync(int supplierId)
    {
        try
        {
            Statement = await _suppliers.GetStatementAsync(supplierId);

            // العرض من الأحدث إلى الأقدم بينما الرصيد يُحسب تصاعدياً.
            Rows.Clear();
            foreach (var row in Statement.Rows.AsEnumerable().Reverse())
            {
                Rows.Add(row);
            }

            // These properties are computed from Statement and get no generated notifications of
            // their own, so each one must be raised here after the rows are in place.
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(TotalDebit));
            OnPropertyChanged(nameof(TotalCredit));
            OnPropertyChanged(nameof(ClosingBalance));
            OnPropertyChanged(nameof(OpeningBalance));
            OnPropertyChanged(nameof(HasOpeningBalance));
            OnPropertyChanged(nameof(BalanceCaption));
        }
        catch (Exception ex)
        {
            // If the fetch itself fails, Statement keeps whatever value it held before this call.
            ErrorMessage = "تعذر تحميل كشف الحساب: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task PrintAsync()
    {
        // There is nothing to print until a load has succeeded.
        if (Statement is null)
        {
            return;
        }

        try
        {
            var settings = await _settings.GetAsync();
            _printer.PrintSupplierStatement(Statement, settings);
        }
        catch (Exception ex)
        {
            ErrorMessage = "تعذرت الطباعة: " + ex.Message;
        }
    }

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke(this, EventArgs.Empty);
}
