using Dralarix.Core.Entities;

namespace Dralarix.Core.Models;

public class FinancialReport
{
    public DateTime From { get; init; }
    public DateTime To { get; init; }
    public int DeliveredCount { get; init; }

    // Revenue.
    public decimal LaborRevenue { get; init; }
    public decimal PartsSales { get; init; }
    public decimal Revenue => LaborRevenue + PartsSales;

    // Cost.
    public decimal PartsCost { get; init; }
    /// <summary>
    /// Cost of goods is parts cost alone, so MaintenanceProfit is revenue minus parts.
    /// </summary>
    public decimal Cogs => PartsCost;
    public decimal MaintenanceProfit => Revenue - Cogs;

    public decimal ShopExpenses { get; init; }
    public decimal WasteLoss { get; init; }
    public decimal Expenses => ShopExpenses + WasteLoss;

    /// <summary>
    /// What is still owed to suppliers — a balance-sheet liability,
    /// deliberately NOT a P&amp;L cost (that would count the same part twice).
    /// </summary>
    public decimal SupplierPayables { get; init; }

    public decimal Commissions { get; init; }
    /// <summary>
    /// Supplier payables are left out. Example: revenue 1000, parts 400, expenses 100, commissions
    /// 50 gives 450.
    /// </summary>
    public decimal NetProfit => Revenue - Cogs - Expenses - Commissions;

    // Cash flow — payments received, by method.
    public decimal CashReceived { get; set; }
    public decimal NetworkReceived { get; set; }
    /// <summary>
    /// Counts payments received, computed apart from Revenue, so the two can differ for the same
    /// period.
    /// </summary>
    public decimal TotalReceived => CashReceived + NetworkReceived;

    // Inventory value.
    public decimal StockCostValue { get; set; }
    public decimal StockSaleValue { get; set; }

    public IReadOnlyList<ProfitPoint> Trend { get; set; } = Array.Empty<ProfitPoint>();
    public IReadOnlyList<InvoiceAnalysisRow> Invoices { get; set; } = Array.Empty<InvoiceAnalysisRow>();
    public IReadOnlyList<InventoryItem> LowStock { get; set; } = Array.Empty<InventoryItem>();
}
