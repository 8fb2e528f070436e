using Dralarix.Core.Entities;

namespace Dralarix.Core.Models;

/// <summary>Live shift numbers: the totals row plus itemized expenses.</summary>
public class ShiftSnapshot
{
    public ShiftClosing Totals { get; init; } = new();
    /// <summary>
    /// Both properties default to non-null values, so an unset snapshot reads as an empty totals
    /// row with no expenses.
    /// </summary>
    public IReadOnlyList<ShopExpense> Expenses { get; init; } = Array.Empty<ShopExpense>();
}
