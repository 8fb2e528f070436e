namespace Dralarix.Core.Models;

/// One line being received into stock.
public record ReceiveLine(int LineId, int ItemId, int Quantity, decimal UnitCost);

/// <summary>
/// InvoiceTotal and PaidNow are given separately from the line costs.
/// </summary>
public record ReceiveOrderRequest(int PurchaseOrderId,
    IReadOnlyList<ReceiveLine> Lines, decimal InvoiceTotal, decimal PaidNow,
    string? InvoiceNumber, string? Notes);
