using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;
using Dralarix.WPF.Infrastructure;
using System.Collections.ObjectModel;

namespace Dralarix.WPF.ViewModels;

/// <summary>A period shortcut in the report ribbon.</summary>
public record ReportPeriodOption(ReportPeriod Period, string Title);

/// <summary>One column of the revenue-versus-profit chart.</summary>
public record ProfitBar(string Label, decimal Revenue, decimal NetProfit, double RevenueHeight,
	double ProfitHeight, bool IsLoss)
{
	public string Tooltip => $"{Label}\nالإيرادات: {Revenue:N0} د.ع\nالربح الصافي: {NetProfit:N0} د.ع";
}

/// <summary>
/// The financial reports: a period ribbon, five stat tiles and the
/// revenue-versus-profit chart.
/// </summary>
public partial class FinancialReportsViewModel : ObservableObject
{
	/// <summary>The chart column range, in device independent pixels.</summary>
	private const double ChartHeight = 150;
	private const string Currency = " د.ع";
	private readonly IReportService _reports;
	private readonly ISnackbarService _snackbar;
	[ObservableProperty] private DateTime? _fromDate;
	[ObservableProperty] private DateTime? _toDate;
	[ObservableProperty] private ReportPeriodOption _selectedPeriod;
	[ObservableProperty] private bool _isLoading;

	private readonly StatCard _revenueTile = new("إجمالي الإيرادات", PackIconKind.TrendingUp, "Accent.Total");
	private readonly StatCard _cogsTile = new("تكلفة القطع المباعة", PackIconKind.PackageVariant, "Status.Inspection");
	private readonly StatCard _expensesTile = new("إجمالي المصروفات", PackIconKind.TrendingDown, "Status.Cancelled");
	private readonly StatCard _commissionsTile = new("عمولات الفنيين", PackIconKind.HandCoin, "Status.AwaitingApproval");
	private readonly StatCard _payablesTile = new("ديون المحل للموردين (الآن)", PackIconKind.ContactsOutline, "Status.Delivered");

	/// <summary>The period shortcuts in the report ribbon.</summary>
	public IReadOnlyList<ReportPeriodOption> Periods { get; } =
	[
		new(ReportPeriod.Today, "اليوم"),
		new(ReportPeriod.ThisWeek, "هذا الأسبوع"),
		new(ReportPeriod.ThisMonth, "هذا الشهر"),
		new(ReportPeriod.ThisYear, "هذه السنة"),
		new(ReportPeriod.Custom, "فترة مخصصة"),
	];

	/// <summary>The five tiles, in display order.</summary>
	public IReadOnlyList<StatCard> Tiles { get; }

	/// <summary>The chart columns, one per period bucket.</summary>
	public ObservableCollection<ProfitBar> ChartBars { get; } = new();

	/// <summary>
	/// The derived texts read from Report, so replacing it must notify each of them; without this,
	/// their bindings would show the previous period.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(NetProfitText), nameof(ProfitMarginText), nameof(IsLoss), nameof(PeriodText), nameof(ExpensesBreakdown))]
	private FinancialReport _report = new();

	public bool IsCustomPeriod => SelectedPeriod.Period == ReportPeriod.Custom;

	/// <summary>Shows the net profit text.</summary>
	public string NetProfitText => Report.NetProfit.ToString("N0") + Currency;

	/// <summary>Whether the period ran at a loss.</summary>
	public bool IsLoss => Report.NetProfit < 0;

	/// <summary>Shows the profit margin text.</summary>
	public string ProfitMarginText => Report.Revenue == 0
		? "لا إيرادات في الفترة"
		: $"هامش الربح الصافي {Math.Round(Report.NetProfit / Report.Revenue * 100, 1):0.#}% من الإيرادات";

	/// <summary>Shows the period label.</summary>
	public string PeriodText => Report.From == Report.To
		? Report.From.ToString("dd/MM/yyyy")
		: $"{Report.From:dd/MM/yyyy}  —  {Report.To:dd/MM/yyyy}";

	/// <summary>Shows the expenses breakdown.</summary>
	public string ExpensesBreakdown =>
		$"مصروفات الورديات {Report.ShopExpenses:N0} د.ع  +  التوالف {Report.WasteLoss:N0} د.ع";

	public FinancialReportsViewModel(IReportService reports, ISnackbarService snackbar)
	{
		_reports = reports;
		_snackbar = snackbar;
		// This is the display order, so the payables tile sits second. It is a snapshot of current
		// debt, not a value for the chosen period.
		Tiles = [_revenueTile, _payablesTile, _cogsTile, _expensesTile, _commissionsTile];
		// The field is set directly so that OnSelectedPeriodChanged does not run during
		// construction and start a load. The dates are applied by hand instead.
		_selectedPeriod = Periods[2]; // this month
		ApplyPeriod(ReportPeriod.ThisMonth);
	}

	/// <summary>Sets the FromDate and ToDate from the chosen period shortcut.</summary>
	private void ApplyPeriod(ReportPeriod period)
	{
		var today = DateTime.Today;
		(FromDate, ToDate) = period switch
		{
			ReportPeriod.Today => (today, today),
			ReportPeriod.ThisWeek => (today.AddDays(-(((int)today.DayOfWeek + 1) % 7)), today),
			ReportPeriod.ThisMonth => (new DateTime(today.Year, today.Month, 1), today),
			ReportPeriod.ThisYear => (new DateTime(today.Year, 1, 1), today),
			_ => (FromDate, ToDate),
		};
	}

	/// <summary>Fetches the report for the current date range and refreshes every tile and the chart.</summary>
	[RelayCommand]
	private async Task LoadAsync()
	{
		// Both ends are required, since a custom period can leave either date empty.
		if (FromDate is null || ToDate is null)
		{ _snackbar.Show("حدد بداية ونهاية الفترة"); return; }
		IsLoading = true;
		try
		{
			var report = await _reports.GetFinancialReportAsync(FromDate.Value, ToDate.Value);
			// Report is assigned before the tiles so the derived texts and the tiles show the same
			// fetch.
			Report = report;
			_revenueTile.Value = report.Revenue.ToString("N0") + Currency;
			_cogsTile.Value = report.Cogs.ToString("N0") + Currency;
			_expensesTile.Value = report.Expenses.ToString("N0") + Currency;
			_commissionsTile.Value = report.Commissions.ToString("N0") + Currency;
			_payablesTile.Value = report.SupplierPayables.ToString("N0") + Currency;
			BuildChart(report.Trend);
		}
		catch (BusinessRuleException ex) { _snackbar.Show(ex.Message); }
		catch (Exception ex) { _snackbar.Show("تعذر تحميل التقرير: " + ex.Message); }
		finally { IsLoading = false; }
	}

	private void BuildChart(IReadOnlyList<ProfitPoint> points)
	{
		ChartBars.Clear();
		// The tallest value, whether revenue or the magnitude of a loss, sets the scale, so every
		// column fits within ChartHeight. With an empty trend, max is zero and every height is
		// zero, which avoids dividing by zero.
		var max = points.Select(p => Math.Max(p.Revenue, Math.Abs(p.NetProfit))).DefaultIfEmpty(0).Max();
		double Height(decimal value) => max == 0
			? 0
			// Keep any non-zero bar visible above the baseline.
			: Math.Max(value == 0 ? 0 : 2, (double)(Math.Abs(value) / max) * ChartHeight);

		foreach (var point in points)
			ChartBars.Add(new ProfitBar(point.Label, point.Revenue, point.NetProfit,
				Height(point.Revenue), Height(point.NetProfit), point.NetProfit < 0));
	}

	partial void OnSelectedPeriodChanged(ReportPeriodOption value)
	{
		// IsCustomPeriod is computed, so it has to be raised here for the date pickers to show or
		// hide.
		OnPropertyChanged(nameof(IsCustomPeriod));
		if (value.Period == ReportPeriod.Custom) return;
		ApplyPeriod(value.Period);
		// A custom period never loads here; the user sets both dates and runs LoadCommand
		// directly. A shortcut reloads at once.
		LoadCommand.Execute(null);
	}
}
