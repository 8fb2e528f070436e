using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dralarix.Core.Entities;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;

namespace Dralarix.WPF.ViewModels;

/// <summary>Editable receive line — total computed live.</summary>
public partial class ReceiveLineRow : ObservableObject
{
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Total))]
    private int _receivedQuantity;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Total))]
    private decimal _unitCost;

    public ReceiveLineRow(PurchaseOrderLine line)
    {
        LineId = line.Id;
        ItemId = line.ItemId;
        ItemName = line.Item?.ItemName ?? "صنف محذوف";
        OrderedQuantity = line.Quantity;
        // Defaults to a full delivery; the user lowers it for a partial one.
        _receivedQuantity = line.Quantity;
        // Prefer the item's CURRENT purchase price over the cost snapshotted at
        // order time — by receive time the supplier charges today's price (which
        // may differ if the order sat open while another delivery changed it).
        // The user can still type a different value; UnitCost changes flow into
        // Total live via NotifyPropertyChangedFor.
        _unitCost = line.Item?.PurchasePrice is > 0m
            ? line.Item.PurchasePrice
            : line.UnitCost;
    }

    public int LineId { get; }
    public int ItemId { get; }
    public string ItemName { get; }
    public int OrderedQuantity { get; }
    /// <summary>
    /// For example, 3 received at 12.50 gives 37.50.
    /// </summary>
    public decimal Total => ReceivedQuantity * UnitCost;
}

public partial class ReceiveOrderViewModel : ObservableObject
{
    private readonly IPurchasingService _purchasing;
    private readonly IUserSession _session;
    private int _orderId;

    // True when the user has typed their own invoice total. While false, the
    // total mirrors the line items live (the common case); the moment they
    // type anything, their number is kept verbatim — even if it disagrees
    // with the items (that is the point — the invoice includes tax/fees).
    private bool _invoiceEditedManually;
    /// <summary>
    /// Set only for the duration of SyncInvoiceTotal's assignment, so the change callback can tell
    /// programmatic updates from user input.
    /// </summary>
    private bool _isSyncingTotal;

    [ObservableProperty] private string _orderSummary = string.Empty;
    [ObservableProperty] private string? _supplierName;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Remaining))]
    private decimal _invoiceTotal;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Remaining))]
    private decimal _paidNow;
    [ObservableProperty] private string _invoiceNumber = string.Empty;
    [ObservableProperty] private string _notes = string.Empty;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private bool _isBusy;

    public ObservableCollection<ReceiveLineRow> Lines { get; } = [];

    public ReceiveOrderViewModel(IPurchasingService purchasing, IUserSession session)
    {
        _purchasing = purchasing;
        _session = session;
    }

    public event EventHandler<bool>? CloseRequested;

    public bool HasSupplier => !string.IsNullOrWhiteSpace(SupplierName);
    public bool HasNoSupplier => !HasSupplier;

    public decimal ItemsTotal => Lines.Sum(l => l.Total);

    /// <summary>Whatever the supplier is still owed after this delivery.</summary>
    public decimal Remaining => InvoiceTotal - PaidNow;

    public void Initialize(PurchaseOrder order)
    {
        _orderId = order.Id;
        SupplierName = order.Supplier?.SupplierName;
        OrderSummary = $"طلب شراء رقم {order.Id}  •  {SupplierName ?? "بدون مورد"}";
        OnPropertyChanged(nameof(HasSupplier));
        OnPropertyChanged(nameof(HasNoSupplier));

        foreach (var line in order.Lines)
        {
            var row = new ReceiveLineRow(line);
            // Every row property change, including the generated Total notification, reaches here.
            // Line edits therefore refresh ItemsTotal and, unless overridden, the invoice total.
            row.PropertyChanged += OnLineChanged;
            Lines.Add(row);
        }

        // Runs through the sync guard, so the initial total does not count as a manual edit.
        SyncInvoiceTotal();
    }

    private void OnLineChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(ItemsTotal));
        if (!_invoiceEditedManually)
            SyncInvoiceTotal();
    }

    private void SyncInvoiceTotal()
    {
        // The flag must be set before assigning, because OnInvoiceTotalChanged runs synchronously
        // inside the setter and would otherwise mark this automatic update as a manual edit.
        _isSyncingTotal = true;
        InvoiceTotal = ItemsTotal;
        _isSyncingTotal = false;
        // Remaining is recomputed in the InvoiceTotal setter.
        OnPropertyChanged(nameof(ItemsTotal));
    }

    /// <summary>
    /// Any change not made by SyncInvoiceTotal counts as typed by the user. Assigning the value
    /// already held raises no change, so the flag stays as it was.
    /// </summary>
    partial void OnInvoiceTotalChanged(decimal value)
    {
        if (!_isSyncingTotal)
            _invoiceEditedManually = true;
    }

    [RelayCommand]
    private void PayAll() => PaidNow = InvoiceTotal;

    [RelayCommand]
    private void ResetInvoiceTotal()
    {
        // Clearing the flag makes later line edits drive the total again.
        _invoiceEditedManually = false;
        SyncInvoiceTotal();
    }

    private bool CanConfirm() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private async Task ConfirmAsync()
    {
        ErrorMessage = null;
        // Disables ConfirmCommand through CanConfirm to block a second submit while awaiting. The
        // finally block re-enables it on success or failure.
        IsBusy = true;
        try
        {
            var request = new ReceiveOrderRequest(
                _orderId,
                Lines.Select(l => new ReceiveLine(l.LineId, l.ItemId, l.ReceivedQuantity, l.UnitCost)).ToList(),
                InvoiceTotal,
                HasSupplier ? PaidNow : 0m,
                InvoiceNumber, Notes);

            await _purchasing.ReceiveOrderAsync(request, _session.UserName);
            // True tells the view the receipt was saved. Cancel passes false.
            CloseRequested?.Invoke(this, true);
        }
        catch (BusinessRuleException ex) { ErrorMessage = ex.Message; }
        catch (Exception ex) { ErrorMessage = $"تعذر تسجيل الاستلام: {ex.Message}"; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, false);
}
