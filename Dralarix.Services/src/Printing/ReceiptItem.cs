namespace Dralarix.Services.Printing;

/// <summary>
/// One line of a receipt's items table: name, quantity, unit price, line total and an optional
/// note printed under the name (the line's warranty).
/// </summary>
internal sealed record ReceiptItem(string Name, int Quantity, decimal UnitPrice, decimal Total, string? Note);
