/*
 * Sorts device orders into a board with one column per DeviceStatus value, and can hide delivered
 * orders older than DeliveredWindowDays. Show rebuilds every column's cards from the list it is
 * given. The drop command moves an order to another column: it checks session permissions, sends
 * Delivered, Repaired and Cancelled through the status dialog, and saves any other status directly
 * through the order service. A successful change broadcasts OrdersChangedMessage and raises
 * ChangesSaved. MoveAsync never touches Cards, so the board shows a change only after Show is
 * called again.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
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

public partial class KanbanColumn : ObservableObject
{
    public KanbanColumn(DeviceStatus status)
    {
        Status = status;
        Title = EnumLabels.ToLabel(status);
    }

    public DeviceStatus Status { get; }
    public string Title { get; }
    public ObservableCollection<DeviceOrder> Cards { get; } = new();

    /// <summary>
    /// Show sets this from Cards.Count after refilling the column; changes made to Cards elsewhere
    /// do not update it.
    /// </summary>
    [ObservableProperty] private int _count;
}

public partial class KanbanBoardViewModel : ObservableObject
{
    /// <summary>Delivered orders older than this many days are hidden when the board is limited.</summary>
    public const int DeliveredWindowDays = 14;
    private readonly IOrderService _orders;
    private readonly IUserSession _session;
    private readonly IDialogService _dialogs;
    private readonly ISnackbarService _snackbar;

    public KanbanBoardViewModel(IOrderService orders, IUserSession session,
        IDialogService dialogs, ISnackbarService snackbar)
    {
        _orders = orders;
        _session = session;
        _dialogs = dialogs;
        _snackbar = snackbar;
        // Builds one column per enum value, in the order Enum.GetValues returns them. The list is
        // fixed for the life of the view model, so Show only refills the cards.
        Columns = Enum.GetValues<DeviceStatus>().Select(s => new KanbanColumn(s)).ToList();
    }

    public IReadOnlyList<KanbanColumn> Columns { get; }

    /// <summary>Raised after a move or status change.</summary>
    public event EventHandler? ChangesSaved;

    public void Show(IEnumerable<DeviceOrder> devices, bool limitDelivered)
    {
        // The cutoff is midnight of today minus 14 days. For example, if today is day 20, the
        // cutoff is day 6 at 00:00: an order delivered on day 6 stays and one delivered on day 5
        // is hidden.
        var deliveredSince = DateTime.Today.AddDays(-DeliveredWindowDays);
        // When limitDelivered is false the filter keeps everything; when it is true it drops only
        // Delivered orders from before the cutoff. The lookup yields an empty sequence for a
        // status with no orders.
        var grouped = devices
            .Where(d => !limitDelivered || d.Status != DeviceStatus.Delivered
                        || d.DeliveredAt >= deliveredSince)
            .ToLookup(d => d.Status);

        foreach (var column in Columns)
        {
            // Clearing first makes repeated Show calls replace the cards rather than append to
            // them, and it empties columns that have no orders.
            column.Cards.Clear();
            foreach (var d in grouped[column.Status])
                column.Cards.Add(d);
            column.Count = column.Cards.Count;
        }
    }

    [RelayCommand]
    private async Task MoveAsync(DropPayload? payload)
    {
        // Ignores drops with no payload, a non-order item or a non-column target. A card dropped
        // on its own column's status does nothing.
        if (payload?.Item is not DeviceOrder order || payload.Target is not KanbanColumn column
            || order.Status == column.Status)
            return;

        // Every move needs CanChangeStatus before any other check.
        if (!_session.Can(u => u.CanChangeStatus))
        {
            _snackbar.Show("لا تملك صلاحية تغيير حالة الجهاز");
            return;
        }

        try
        {
            // Moving to Delivered also needs CanDeliverOrder. A dialog the user cancels returns
            // from inside the try, so nothing is broadcast.
            if (column.Status == DeviceStatus.Delivered)
            {
                if (!_session.Can(u => u.CanDeliverOrder))
                {
                    _snackbar.Show("لا تملك صلاحية تسليم الجهاز");
                    return;
                }
                // Delivery always goes through the confirmation dialog.
                if (!_dialogs.ShowUpdateStatus(order, DeviceStatus.Delivered))
                    return;
            }
            else if (column.Status is DeviceStatus.Repaired or DeviceStatus.Cancelled)
            {
                // These statuses also go through the dialog.
                if (!_dialogs.ShowUpdateStatus(order, column.Status))
                    return;
            }
            else
            {
                // Other statuses save directly, carrying over the order's current notes, total,
                // technician and warranty unchanged.
                await _orders.UpdateStatusAsync(new StatusUpdateRequest
                {
                    DeviceId = order.Id,
                    NewStatus = column.Status,
                    TechnicalNotes = order.TechnicalNotes,
                    FinalTotal = order.Total,
                    TechnicianId = order.TechnicianId,
                    WarrantyDays = order.WarrantyDays
                }, _session.UserName);
                // The snackbar is shown only after the save has returned without throwing.
                _snackbar.Show($"أمر رقم {order.Id}: {column.Title}");
            }

            // Reached after a confirmed dialog or a direct save.
            NotifyChanged();
        }
        catch (BusinessRuleException ex)
        {
            // Business rule messages are shown as they are; any other exception on the next branch
            // gets a prefix before its message.
            _snackbar.Show(ex.Message);
        }
        catch (Exception ex)
        {
            _snackbar.Show("تعذر تغيير الحالة: " + ex.Message);
        }
    }

    [RelayCommand]
    private void ShowPattern(DeviceOrder? order)
    {
        if (order != null)
            _dialogs.ShowPattern(order);
    }

    [RelayCommand]
    private void Open(DeviceOrder? order)
    {
        // Opens the status dialog with no preset status, gated by CanChangeStatus only; nothing is
        // broadcast unless the dialog returns true.
        if (order == null || !_session.Can(u => u.CanChangeStatus)) return;
        if (_dialogs.ShowUpdateStatus(order))
            NotifyChanged();
    }

    private void NotifyChanged()
    {
        // Broadcasts to messenger subscribers first, then raises ChangesSaved for direct event
        // handlers.
        WeakReferenceMessenger.Default.Send(new OrdersChangedMessage());
        ChangesSaved?.Invoke(this, EventArgs.Empty);
    }
}
