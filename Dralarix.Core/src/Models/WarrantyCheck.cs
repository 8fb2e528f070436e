/*
 * Builds a warranty readout for one delivered order. For counts whole days since delivery and
 * parses each line's warranty text through WarrantyPeriod.ToDays. It takes the longest of those
 * line periods and the order's own warranty days as the coverage window. The record then compares
 * elapsed days with coverage to give validity and an Arabic verdict message.
 */
using Dralarix.Core.Entities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dralarix.Core.Models;

/// <summary>Warranty validation readout for one delivered order ("فحص الضمان") — elapsed
/// days since delivery vs. the coverage window derived from the lines' warranty texts / the order's warranty days.</summary>
public record WarrantyCheckLine(string Name, int Quantity, string WarrantyText, int? WarrantyDays, bool? IsValid);

public record WarrantyCheck(
    int OrderId, int? InvoiceId, DateTime? DeliveredAt,
    int? ElapsedDays, int? CoverageDays, int DeviceWarrantyDays,
    IReadOnlyList<WarrantyCheckLine> Lines)
{
    /// <summary>
    /// Null unless both elapsed and coverage are known; the last covered day still counts, so 90
    /// days elapsed of 90 is valid.
    /// </summary>
    public bool? IsValid => ElapsedDays is { } e && CoverageDays is { } c ? e <= c : null;

    /// <summary>
    /// When validity is null, the message depends on whether a delivery date was recorded at all.
    /// </summary>
    public string Verdict => IsValid switch
    {
        true when ElapsedDays is { } e && CoverageDays is { } c => $"الضمان ساري — مضى {e} يوم من أصل {c} (يتبقى {c - e} يوم)",
        false when ElapsedDays is { } e && CoverageDays is { } c => $"الضمان منتهي! مضى {e} يوم وتجاوز فترة الضمان ({c} يوم) بـ {e - c} يوم",
        _ => DeliveredAt is null
            ? "لم يُسجل تاريخ تسليم للأمر السابق؛ تحقق يدوياً"
            : $"لا يوجد ضمان مسجّل للأمر السابق — مضى {ElapsedDays} يوم على التسليم",
    };

    public static WarrantyCheck For(DeviceOrder order, DateTime today)
    {
        // Only calendar dates are compared, so time of day is ignored; a delivery date after today
        // gives 0 rather than a negative count.
        var elapsed = order.DeliveredAt is { } d ? Math.Max(0, (today.Date - d.Date).Days) : (int?)null;
        var lines = order.Lines.Select(l =>
        {
            var days = WarrantyPeriod.ToDays(l.WarrantyText);
            return new WarrantyCheckLine(l.Description, l.Quantity, l.WarrantyText, days,
                days is { } lineDays && elapsed is { } elapsedDays ? elapsedDays <= lineDays : null);
        }).ToList();
        // Lines with no parsed period count as 0; e.g. line periods 180 and none with order days
        // 30 give 180, while a maximum of 0 or less becomes null coverage.
        var coverage = lines.Select(l => l.WarrantyDays ?? 0).Append(order.WarrantyDays).DefaultIfEmpty(0).Max();

        return new WarrantyCheck(order.Id, order.InvoiceId, order.DeliveredAt, elapsed,
            coverage <= 0 ? null : coverage, order.WarrantyDays, lines);
    }
}
