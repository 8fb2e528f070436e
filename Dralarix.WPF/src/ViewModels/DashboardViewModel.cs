/*
 * Feeds the dashboard view. The load command opens one unit of work, reads aggregate stats and the
 * ten most recent orders, copies the stats into observable count properties, formats them into the
 * six stat cards and refills the recent-device list. The constructor registers with the
 * weak-reference messenger, so each OrdersChangedMessage asks that load to run again, and
 * IsLoading keeps loads from overlapping. The other commands only send navigation messages, some
 * carrying a status filter.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using MaterialDesignThemes.Wpf;
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Interfaces;
using Dralarix.WPF.Infrastructure;
using Dralarix.WPF.Navigation;
using System.Collections.ObjectModel;

namespace Dralarix.WPF.ViewModels;

/// <summary>
/// Data model for the dashboard overview. Loads real stats from the database and refreshes
/// automatically whenever an order changes (via the messenger).
/// </summary>
public partial class DashboardViewModel : ObservableObject, IRecipient<OrdersChangedMessage>
{
    /// <summary>Number of most recent devices listed on the dashboard.</summary>
    private const int RecentDevicesCount = 10;

    /// <summary>
    /// The total and income cards carry no status; the four status cards pass a DeviceStatus as
    /// well.
    /// </summary>
    private readonly StatCard _totalCard = new("إجمالي الأجهزة المستلمة", PackIconKind.MonitorMultiple, "Accent.Total");
    private readonly StatCard _inspectionCard = new("قيد الفحص", PackIconKind.ClipboardPulseOutline, "Status.Inspection", DeviceStatus.Inspection);
    private readonly StatCard _inProgressCard = new("جاري الصيانة", PackIconKind.HandTruck, "Status.InProgress", DeviceStatus.InProgress);
    private readonly StatCard _repairedCard = new("جاهزة للتسليم", PackIconKind.CheckDecagram, "Status.Repaired", DeviceStatus.Repaired);
    private readonly StatCard _cancelledCard = new("تعذر إصلاحها", PackIconKind.CloseCircleOutline, "Status.Cancelled", DeviceStatus.Cancelled);
    private readonly StatCard _incomeCard = new("مقبوضات اليوم", PackIconKind.CurrencyUsdCircle, "Accent.Income");

    public DashboardViewModel(Func<IUnitOfWork> unitOfWorkFactory, ISnackbarService snackbar, IUserSession session)
    {
        _unitOfWorkFactory = unitOfWorkFactory;
        _snackbar = snackbar;
        // With no current user the name interpolates as empty, and TrimEnd strips the trailing
        // space and comma so the greeting has no dangling separator.
        Greeting = $"مرحباً بعودتك، {session.CurrentUser?.Name}".TrimEnd(' ', '،');
        Cards = new ObservableCollection<StatCard>
        {
            _totalCard, _inspectionCard, _inProgressCard, _repairedCard, _cancelledCard, _incomeCard
        };

        // Auto-refresh counters reactively across views when an order changes.
        WeakReferenceMessenger.Default.Register<OrdersChangedMessage>(this);
    }

    public string Greeting { get; }

    /// <summary>Bound cards component property.</summary>
    public ObservableCollection<StatCard> Cards { get; }
    public ObservableCollection<DeviceOrder> RecentDevices { get; } = new();

    [ObservableProperty]
    private int _totalDevicesCount;

    [ObservableProperty]
    private int _pendingInspectionCount;

    [ObservableProperty]
    private int _inProgressCount;

    [ObservableProperty]
    private int _repairedCount;

    [ObservableProperty]
    private int _cancelledCount;

    /// <summary>
    /// DeliveredCount is set on each load but has no card of its own.
    /// </summary>
    [ObservableProperty]
    private int _deliveredCount;

    [ObservableProperty]
    private decimal _todayIncome;

    [ObservableProperty]
    private bool _isLoading;

    private readonly Func<IUnitOfWork> _unitOfWorkFactory;
    private readonly ISnackbarService _snackbar;

    [RelayCommand]
    private async Task LoadAsync()
    {
        // A load requested while one is running is dropped, not queued.
        if (IsLoading) return;

        IsLoading = true;
        try
        {
            // A fresh unit of work per load, disposed when the try block exits.
            await using var unitOfWork = _unitOfWorkFactory();
            var stats = await unitOfWork.Devices.GetDashboardStatsAsync();
            IReadOnlyList<DeviceOrder> recent = await unitOfWork.Devices.GetRecentAsync(RecentDevicesCount);

            TotalDevicesCount = stats.TotalDevices;
            PendingInspectionCount = stats.InspectionCount;
            InProgressCount = stats.InProgressCount;
            RepairedCount = stats.RepairedCount;
            CancelledCount = stats.CancelledCount;
            DeliveredCount = stats.DeliveredCount;
            TodayIncome = stats.TodayIncome;

            // N0 gives group separators and no decimals under the current culture, e.g. 1234
            // becomes 1,234; income 1500.75 rounds to 1,501 before the currency suffix.
            _totalCard.Value = TotalDevicesCount.ToString("N0");
            _inspectionCard.Value = PendingInspectionCount.ToString("N0");
            _inProgressCard.Value = InProgressCount.ToString("N0");
            _repairedCard.Value = RepairedCount.ToString("N0");
            _cancelledCard.Value = CancelledCount.ToString("N0");
            _incomeCard.Value = TodayIncome.ToString("N0") + " د.ع";

            // The list is refilled in place, so the view stays bound to the same collection
            // instance.
            RecentDevices.Clear();
            foreach (DeviceOrder d in recent)
            {
                RecentDevices.Add(d);
            }
        }
        catch (Exception ex)
        {
            // On failure the counts, cards and list keep their previous values, and only the
            // message is shown.
            _snackbar.Show($"تعذر تحميل بيانات لوحة المؤشرات: {ex.Message}");
        }
        finally
        {
            // Runs even after an exception, so the next load is not blocked.
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void OpenNewOrder()
        => WeakReferenceMessenger.Default.Send(new NavigateMessage(AppPage.NewOrder));

    [RelayCommand]
    private void OpenDevicesView()
        => WeakReferenceMessenger.Default.Send(new NavigateMessage(AppPage.Devices));

    /// <summary>
    /// Opens the device list filtered to repaired devices.
    /// </summary>
    [RelayCommand]
    private void OpenDelivery()
        => WeakReferenceMessenger.Default.Send(new NavigateMessage(AppPage.Devices, DeviceStatus.Repaired));

    [RelayCommand]
    private void OpenReports()
        => WeakReferenceMessenger.Default.Send(new NavigateMessage(AppPage.Reports));

    /// <summary>
    /// A null status sends a navigation message with no status filter.
    /// </summary>
    [RelayCommand]
    private void FilterByStatus(DeviceStatus? status)
        => WeakReferenceMessenger.Default.Send(new NavigateMessage(AppPage.Devices, status));

    /// <summary>
    /// Runs through the command, so a refresh arriving mid-load meets the IsLoading guard.
    /// </summary>
    public void Receive(OrdersChangedMessage message) => LoadCommand.Execute(null);
}
