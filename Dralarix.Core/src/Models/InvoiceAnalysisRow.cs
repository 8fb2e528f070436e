namespace Dralarix.Core.Models;

/// <summary>Per-device row of the invoice analysis.</summary>
public record InvoiceAnalysisRow(
    int Id,
    string Customer,
    string Device,
    DateTime? DeliveredAt,
    decimal Total,
    decimal Cost,
    decimal Profit,
    decimal MarginPercent);
