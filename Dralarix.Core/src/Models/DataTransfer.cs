/*
 * Plain data carriers: dashboard totals with today's income, maintenance-list filter criteria,
 * customer name and phone, and invoice lines, which a new-device request bundles with a
 * DeviceOrder and optional image byte arrays. The types hold values only and check nothing.
 */
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;

namespace Dralarix.Core.Models;

/// <summary>إحصاءات الداشبورد.</summary>
public record DashboardStats(
    int TotalDevices, int InspectionCount, int InProgressCount,
    int RepairedCount, int CancelledCount, int DeliveredCount,
    decimal TodayIncome);

/// <summary>فلترة قائمة الصيانة.</summary>
public class DeviceFilter
{
    /// <summary>
    /// Every criterion is nullable, so a filter can carry any subset of them, from none to all
    /// five.
    /// </summary>
    public DeviceStatus? Status { get; set; }
    public string? Search { get; set; }
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    public int? DeviceTypeId { get; set; }
}

/// <summary>بيانات العميل: الاسم والهاتف.</summary>
public record CustomerInfo(string Name, string Phone);

/// <summary>سطر فاتورة.</summary>
public record OrderLineInput(
    int? InventoryItemId,
    string Name,
    bool IsService,
    int Quantity,
    decimal UnitPrice,
    decimal UnitCost,
    string? WarrantyText = null);

/// <summary>طلب إيداع جهاز جديد.</summary>
public record NewDeviceRequest(
    DeviceOrder Order,
    IReadOnlyList<OrderLineInput> Lines,
    IReadOnlyList<byte[]>? Images = null);
