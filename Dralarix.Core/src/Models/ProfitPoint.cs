namespace Dralarix.Core.Models;

/// <summary>One point on the profit/revenue chart.</summary>
public record ProfitPoint(DateTime Bucket, string Label, decimal Revenue, decimal NetProfit);
