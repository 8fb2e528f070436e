/*
 * Pairs each receipt paper size with a display title and description, and offers a fixed list of
 * choices for binding.
 */
using Dralarix.Core.Enums;

namespace Dralarix.WPF.ViewModels;

/// <summary>Simple record view model for receipt paper selection UI.</summary>
public record PaperOption(ReceiptPaperSize Size, string Title, string Description)
{
    /// <summary>
    /// Built once and shared; holds A5 then Thermal, so bound lists show them in that order.
    /// </summary>
    public static IReadOnlyList<PaperOption> All { get; } = new[]
    {
        new PaperOption(ReceiptPaperSize.A5, "ورق A5", "طابعة ليزر أو حبر؛ تصميم كامل مع التوقيعات"),
        new PaperOption(ReceiptPaperSize.Thermal, "حرارية 80 مم", "لفائف 77/80 مم؛ طول الفاتورة بقدر محتواها"),
    };
}
