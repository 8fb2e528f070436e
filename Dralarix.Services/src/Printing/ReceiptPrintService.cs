/*
 * Builds printable layouts for device intake receipts, delivery and warranty slips, shift closings
 * and supplier statements, then sends each one to the configured printer. Each public Print method
 * pairs one Build method with the private Print helper. That helper passes the layout's content,
 * page width, fixed height and margin to PrintHelper.PrintLayout, with a job name made from the
 * record id or the supplier name. Every Build method starts from ReceiptLayout.For(settings) and
 * Header, so the settings decide the paper style before any content is added. Order lines become
 * ReceiptItem rows through ItemsOf, which asks WarrantyNote for each line's warranty text. The
 * tracking service is used only to produce the scan link.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Dralarix.Core.Entities;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;

namespace Dralarix.Services.Printing;

/// <summary>
/// Extension that applies the shared Arabic print font to a whole panel. It returns the same panel
/// so the call can sit inside an expression.
/// </summary>
internal static class ReceiptLayoutExtensions
{
    public static StackPanel WithFont(this StackPanel panel)
    {
        // Set as the attached TextElement font property, so text inside the panel inherits it
        // unless a child sets its own font.
        TextElement.SetFontFamily(panel, PrintHelper.ArabicFont);
        return panel;
    }
}

/// <summary>طباعة المستندات الموحدة.</summary>
public class ReceiptPrintService : IReceiptPrintService
{
    /// <summary>
    /// Used only by TrackingUrl to turn an order's tracking id into the link printed in the scan
    /// block.
    /// </summary>
    private readonly ICloudTrackingService _tracking;

    public ReceiptPrintService(ICloudTrackingService tracking)
    {
        _tracking = tracking;
    }

    /// <summary>
    /// The result is whatever PrintHelper.PrintLayout reports. The order id goes into the job name
    /// so print jobs can be told apart.
    /// </summary>
    public bool PrintReceipt(DeviceOrder order, AppSettings settings)
        => Print(BuildReceipt(order, settings), settings, $"فاتورة صيانة {order.Id}");

    public bool PrintWarrantySlip(DeviceOrder order, AppSettings settings)
        => Print(BuildWarrantySlip(order, settings), settings, $"إيصال ضمان {order.Id}");

    public bool PrintShiftReport(ShiftClosing shift, AppSettings settings)
        => Print(BuildShiftReport(shift, settings), settings, $"إقفال وردية {shift.Id}");

    /// <summary>
    /// Supplier statements name the job after the supplier instead of a numeric id.
    /// </summary>
    public bool PrintSupplierStatement(SupplierStatement statement, AppSettings settings)
        => Print(BuildSupplierStatement(statement, settings), settings, "كشف حساب " + statement.SupplierName);

    /// <summary>كشف حساب مورد: رصيد سابق وحركات مفصلة ورصيد ختامي.</summary>
    internal static ReceiptLayout BuildSupplierStatement(SupplierStatement statement, AppSettings settings)
    {
        // The layout is created first so that IsThermal is known before the date format and column
        // widths below are chosen.
        ReceiptLayout layout = ReceiptLayout.For(settings)
            .Header(settings)
            .TitleBand("كشف حساب مورد");

        // The statement date is the moment of printing, not a stored value. The movement count
        // covers statement rows only and excludes the opening-balance row added below.
        layout.Meta(
            ("المورد", statement.SupplierName),
            ("الهاتف", statement.Phone),
            ("تاريخ الكشف", DateTime.Now.ToString("yyyy/MM/dd HH:mm")),
            ("عدد الحركات", statement.Rows.Count.ToString()));

        List<IReadOnlyList<string>> rows = new();
        // A zero opening balance adds no row. Otherwise one leading row shows it in the balance
        // column, with blank date-detail, debit and credit cells.
        if (statement.OpeningBalance != decimal.Zero)
        {
            rows.Add(new[] { "—", "رصيد سابق", "", "", ReceiptLayout.Number(statement.OpeningBalance) });
        }

        // Each movement becomes five cells in header order. The date uses a shorter day/month
        // format on thermal paper. The reference goes on a second line when present. Debit and
        // credit stay blank when zero, and the running balance is always shown.
        rows.AddRange(statement.Rows.Select(r => new[]
        {
            r.Date.ToString(layout.IsThermal ? "dd/MM HH:mm" : "yyyy/MM/dd HH:mm"),
            string.IsNullOrWhiteSpace(r.Reference) ? r.Operation : r.Operation + "\n" + r.Reference,
            r.Debit == decimal.Zero ? "" : ReceiptLayout.Number(r.Debit),
            r.Credit == decimal.Zero ? "" : ReceiptLayout.Number(r.Credit),
            ReceiptLayout.Number(r.Balance)
        }));

        // The same currency unit is appended to all three amount headers.
        const string unit = "د.ع";
        // Column weights are relative shares, and thermal paper gives the date and operation
        // columns less room. Indexes 2, 3 and 4 (0-based) are the three amount columns, passed to
        // Table as a separate set.
        layout.Section("الحركات")
            .Table(
                ["التاريخ", "العملية", $"قيمة الفاتورة ({unit})", $"المدفوع ({unit})", $"الباقي ({unit})"],
                layout.IsThermal
                    ? new[] { 1.3, 1.7, 1.2, 1.2, 1.3 }
                    : new[] { 1.6, 2.2, 1.2, 1.2, 1.3 },
                rows,
                new HashSet<int> { 2, 3, 4 });

        // Both totals sum movements only, so the opening balance is not part of them. A closing
        // balance of zero or more gets the owed-to-supplier label, and a negative one gets the
        // credit label. The amount prints as an absolute value, e.g. -150 shows as 150 under the
        // credit label.
        layout.Totals(
            new (string, decimal?)[]
            {
                ("إجمالي المشتريات", statement.Rows.Sum(r => r.Debit)),
                ("إجمالي المبالغ المدفوعة", statement.Rows.Sum(r => r.Credit))
            },
            (statement.ClosingBalance >= decimal.Zero ? "الباقي بذمتنا (ديون للمورد)" : "رصيد لنا عند المورد",
             Math.Abs(statement.ClosingBalance)))
            .Footer();

        return layout;
    }

    /// <summary>
    /// Shared exit point for all four documents: the layout supplies content and geometry, and
    /// settings supply only the printer name.
    /// </summary>
    private static bool Print(ReceiptLayout layout, AppSettings settings, string jobName)
        => PrintHelper.PrintLayout(
            layout.Content,
            layout.PageWidth,
            layout.FixedPageHeight,
            layout.Margin,
            settings.PrinterName,
            jobName);

    // ------------------------------------------------------------------
    // بناء المستندات.
    // ------------------------------------------------------------------

    internal ReceiptLayout BuildReceipt(DeviceOrder order, AppSettings settings)
    {
        // The invoice number falls back to the order id when no invoice exists, and the date falls
        // back to the print time when ReceivedAt is unset. The lock row takes its label from the
        // order itself. Several rows pass null values when their condition fails.
        ReceiptLayout layout = ReceiptLayout.For(settings)
            .Header(settings)
            .TitleBand("فاتورة استلام جهاز")
            .Meta(
                ("رقم الفاتورة", (order.InvoiceId ?? order.Id).ToString()),
                ("التاريخ", (order.ReceivedAt ?? DateTime.Now).ToString("yyyy/MM/dd HH:mm")),
                ("الموظف", order.CreatedBy))
            .Section("بيانات العميل")
            .Rows(
                ("الاسم", order.CustomerName),
                ("الهاتف", order.CustomerPhone))
            .Section("بيانات الجهاز")
            .Rows(
                ("الجهاز", ReceiptLayout.Join(" - ", order.DeviceType?.Name, order.DeviceName)),
                ("العطل", order.Problem),
                ("الملحقات", order.Accessories),
                (order.LockLabel, order.DeviceLockValue),
                ("نوع الطلب", order.IsWarrantyClaim ? $"صيانة ضمان للأمر رقم {order.WarrantyOfDeviceId}" : null),
                ("التكلفة", order.IsDiagnosisOnly && order.Total == decimal.Zero ? "تُحدد بعد الفحص وموافقتكم" : null),
                ("الضمان", order.PartWarranties.Count > 0 ? "حسب ضمان كل قطعة في الجدول أدناه" : "يُحدد عند التسليم"),
                ("ملاحظات", order.Notes));

        // No warranty start is given here, so line warranty notes on the intake receipt carry no
        // date range.
        var items = ItemsOf(order);
        // An order with no lines gets no parts section, and the parts-cost total below is then
        // passed as null.
        if (items.Count > 0)
        {
            layout.Section("القطع والخدمات").Items(items);
        }

        // Labour cost is always listed, while discount and advance payment are listed only when
        // above zero. The scan block gets a null link when the order has no tracking id.
        layout
            .Totals(
                new (string, decimal?)[]
                {
                    ("أجر الصيانة", order.LaborCost),
                    ("القطع والخدمات", items.Count > 0 ? order.PartsCost : null),
                    ("الخصم", order.Discount > 0 ? order.Discount : null),
                    ("المدفوع مقدماً", order.Paid > 0 ? order.Paid : null)
                },
                ("الإجمالي", order.Total),
                ("المتبقي عند الاستلام", order.Remaining))
            .ScanBlock(TrackingUrl(order), BarcodeText(order))
            .Footer(settings.ReceiptFooter);

        return layout;
    }

    /// <summary>
    /// إيصال التسليم والضمان الذي يتسلمه العميل.
    /// </summary>
    internal ReceiptLayout BuildWarrantySlip(DeviceOrder order, AppSettings settings)
    {
        // The delivery date anchors every warranty range on this slip. If DeliveredAt is unset the
        // print time is used, so reprints of such an order show different dates.
        DateTime delivered = order.DeliveredAt ?? DateTime.Now;

        // Text shown for the warranty period when WarrantyDays is zero but part warranties exist.
        // Warranty-claim orders refer to the new parts.
        string noWarranty = order.IsWarrantyClaim
            ? "حسب ضمان القطع الجديدة المذكورة أعلاه"
            : "حسب ضمان القطع المذكورة أعلاه";

        var layout = ReceiptLayout.For(settings)
            .Header(settings)
            .TitleBand("إيصال تسليم وضمان")
            .Meta(
                ("رقم الفاتورة", (order.InvoiceId ?? order.Id).ToString()),
                ("تاريخ التسليم", delivered.ToString("yyyy/MM/dd HH:mm")))
            .Section("العميل والجهاز")
            .Rows(
                ("العميل", order.CustomerName),
                ("الهاتف", order.CustomerPhone),
                ("الجهاز", ReceiptLayout.Join(" - ", order.DeviceType?.Name, order.DeviceName)),
                ("تقرير الصيانة", order.TechnicalNotes),
                ("ضمان القطع", order.PartWarranties.Count > 0 ? string.Join("، ", order.PartWarranties) : null));

        // Passing the delivery date lets WarrantyNote append a from/to range to any line whose
        // warranty text converts to a day count.
        var items = ItemsOf(order, warrantyStart: delivered);
        if (items.Count > 0)
        {
            layout.Section("القطع والخدمات").Items(items);
        }

        // Unlike the intake receipt, the paid amount is always listed, and the remaining line is
        // dropped when it is exactly zero. The warranty box shows from and to dates only when
        // WarrantyDays is positive, e.g. 30 days prints an end date 30 days after delivery.
        layout
            .Totals(
                new (string, decimal?)[]
                {
                    ("أجر الصيانة", order.LaborCost),
                    ("القطع والخدمات", items.Count > 0 ? order.PartsCost : null),
                    ("الخصم", order.Discount > 0 ? order.Discount : null),
                    ("المدفوع", order.Paid)
                },
                ("الإجمالي", order.Total),
                order.Remaining != 0 ? ("المتبقي", order.Remaining) : null)
            .Box(
                "الضمان",
                ("مدة الضمان", order.WarrantyDays > 0
                    ? $"{order.WarrantyDays} يوم"
                    : order.PartWarranties.Count > 0 ? noWarranty : "بدون ضمان"),
                ("من", order.WarrantyDays > 0 ? delivered.ToString("yyyy/MM/dd") : null),
                ("إلى", order.WarrantyDays > 0 ? delivered.AddDays(order.WarrantyDays).ToString("yyyy/MM/dd") : null))
            .Note("لا يشمل الضمان: أضرار السوائل، الكسر وسوء الاستخدام، فتح الجهاز خارج المركز، ونزع ملصق الضمان.")
            .ScanBlock(TrackingUrl(order), BarcodeText(order))
            .Footer(settings.ReceiptFooter);

        return layout;
    }

    /// <summary>تقرير إقفال الوردية.</summary>
    internal static ReceiptLayout BuildShiftReport(ShiftClosing shift, AppSettings settings)
    {
        // Static, and it does not use the tracking service. Receipt channels and outflows are
        // formatted by Money, while the totals block uses the shift's own totals instead of
        // summing these rows here.
        return ReceiptLayout.For(settings)
            .Header(settings)
            .TitleBand($"تقرير إقفال الوردية رقم {shift.Id}")
            .Meta(
                ("من", shift.OpenedAt.ToString("yyyy/MM/dd HH:mm")),
                ("إلى", shift.ClosedAt.ToString("yyyy/MM/dd HH:mm")),
                ("أقفلها", shift.ClosedBy),
                ("عدد الدفعات", shift.PaymentsCount.ToString()))
            .Section("المقبوضات")
            .Rows(
                ("نقدي", ReceiptLayout.Money(shift.CashTotal)),
                ("بطاقة مصرفية", ReceiptLayout.Money(shift.CardTotal)),
                ("محفظة إلكترونية", ReceiptLayout.Money(shift.WalletTotal)))
            .Section("المدفوع من الصندوق")
            .Rows(
                ("المصروفات", ReceiptLayout.Money(shift.ExpensesTotal)),
                ("سداد الموردين", ReceiptLayout.Money(shift.SupplierPaymentsTotal)))
            .Totals(
                new (string, decimal?)[]
                {
                    ("إجمالي المقبوضات", shift.TotalReceived),
                    ("منها إلكتروني", shift.ElectronicTotal),
                    ("إجمالي المصروفات", shift.TotalOut)
                },
                ("صافي النقد في الدرج", shift.NetCash))
            .Note(shift.Notes)
            .Signatures("توقيع الموظف", "توقيع المدير")
            .Footer();
    }

    /// <summary>
    /// بنود الوصل. لإيصال الضمان يُكتب ضمان كل بند مع تاريخ بدايته ونهايته.
    /// </summary>
    private static IReadOnlyList<ReceiptItem> ItemsOf(
        DeviceOrder order,
        DateTime? warrantyStart = null)
        => order.Lines
            .Select(l => new ReceiptItem(
                order.IsWarrantyClaim && !l.IsService ? l.Description + " (جديدة)" : l.Description,
                l.Quantity,
                l.UnitPrice,
                l.LineTotal,
                WarrantyNote(
                    l.WarrantyText,
                    warrantyStart,
                    order.IsWarrantyClaim && !l.IsService)))
            .ToList();

    /// <summary>
    /// نص الضمان لكل بند. بعد التسليم يُذكر تاريخ البداية والنهاية.
    /// </summary>
    private static string? WarrantyNote(string? text, DateTime? start, bool isReplacement)
    {
        // A line with blank warranty text gets no note at all, not even the prefix.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Replacement parts on a warranty-claim order get the full-new-warranty prefix, and other
        // lines get the plain prefix. The text is trimmed for display, but ToDays receives the
        // untrimmed text.
        string note = (isReplacement ? "ضمان جديد كامل: " : "الضمان: ") + text.Trim();
        // A range is added only when a start date was given (the warranty slip) and ToDays returns
        // a value. For example, a 90-day result gives an end date 90 days after the start;
        // otherwise the note stays text only.
        if (start is { } begin && WarrantyPeriod.ToDays(text) is { } days)
        {
            note += $" (من {begin:yyyy/MM/dd} حتى {begin.AddDays(days):yyyy/MM/dd})";
        }

        return note;
    }

    /// <summary>الرابط الذي يفتحه رمز الاستجابة.</summary>
    private string? TrackingUrl(DeviceOrder order)
        => string.IsNullOrWhiteSpace(order.TrackingId) ? null : _tracking.GetTrackingUrl(order.TrackingId);

    /// <summary>
    /// Falls back to the numeric order id when the order has no barcode, so the scan block always
    /// gets text to encode.
    /// </summary>
    private static string BarcodeText(DeviceOrder order)
        => string.IsNullOrWhiteSpace(order.Barcode) ? order.Id.ToString() : order.Barcode;
}
