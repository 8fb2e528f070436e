/*
 * Builds small WPF label visuals for device orders and inventory items, and prints them silently
 * to the sticker printer named in settings. Both paths get the label size in display units from
 * LabelSize. Frame pads the content, makes it flow right to left and shrinks it to fit, then the
 * result goes to PrintHelper.PrintVisual. BuildDeviceSticker is public so the same element can
 * serve as a preview. Each device field appears only when its settings flag is on and its value is
 * not blank. Size and font settings that are not positive fall back to the defaults.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dralarix.Core.Entities;
using Dralarix.Core.Interfaces;
using WpfBrushes = System.Windows.Media.Brushes;

namespace Dralarix.Services.Printing;

/// <summary>
/// طباعة ملصقات الأجهزة والأصناف طباعة صامتة إلى طابعة الملصقات.
/// </summary>
public class StickerPrintService : IDeviceStickerPrintService
{
    /// <summary>
    /// Fallback width and height in millimetres, and fallback font size, used whenever the matching
    /// setting is not positive.
    /// </summary>
    public const double DefaultWidthMm = 50;
    public const double DefaultHeightMm = 25;
    public const double DefaultFontSize = 11;
    /// <summary>
    /// Inner margin in millimetres; Frame converts it to display units, and the barcode reuses it
    /// as its top gap.
    /// </summary>
    private const double PaddingMm = 1.5;

    /// <summary>
    /// The visual and the print size both come from LabelSize, so the page matches the frame.
    /// </summary>
    public bool PrintDeviceSticker(DeviceOrder order, AppSettings settings)
        => PrintHelper.PrintVisual(
            BuildDeviceSticker(order, settings),
            LabelSize(settings),
            settings.StickerPrinter,
            $"ملصق جهاز {order.Id}");

    /// <summary>ملصق صنف: الاسم والباركود والسعر.</summary>
    public bool PrintItemLabel(InventoryItem item, AppSettings settings)
    {
        // A blank item code falls back to the numeric id, and the result is used both as barcode
        // content and in the job name.
        string code = string.IsNullOrWhiteSpace(item.ItemCode) ? item.Id.ToString() : item.ItemCode;
        double fontSize = FontSize(settings);

        StackPanel content = new();
        content.Children.Add(Line(item.ItemName, fontSize, FontWeights.Bold, TextAlignment.Center));
        AddBarcode(content, code);
        content.Children.Add(Line("السعر: " + ReceiptLayout.Money(item.SellingPrice), fontSize * 0.9, FontWeights.SemiBold, TextAlignment.Center));

        // LabelSize is computed twice from the same settings, once for the frame and once for the
        // page size.
        return PrintHelper.PrintVisual(Frame(content, LabelSize(settings)), LabelSize(settings), settings.StickerPrinter, "ملصق صنف " + code);
    }

    /// <summary>
    /// ملصق الجهاز. ما يُطبع هو المعاينة ذاتها، وكل حقل يُعرض مع عنوانه.
    /// </summary>
    public FrameworkElement BuildDeviceSticker(DeviceOrder order, AppSettings settings)
    {
        // A null company name falls back to a fixed shop name, printed at 1.25 times the base font
        // above a thin black rule.
        double fontSize = FontSize(settings);
        StackPanel content = new();

        // اسم المحل فوق الخط.
        content.Children.Add(Line(settings.CompanyName ?? "ورشة الواحة",
            fontSize * 1.25, FontWeights.Black, TextAlignment.Center));
        content.Children.Add(new Border
        {
            Height = 0.8,
            Background = WpfBrushes.Black,
            Margin = new Thickness(0, 1, 0, 2)
        });

        (bool visible, string label, string? value)[] fields =
        {
            (settings.StickerShowDeviceType, "الجهاز", Join(order.DeviceType?.Name, order.DeviceName)),
            (settings.StickerShowProblem, "العطل", order.Problem),
            (settings.StickerShowInvoiceNumber, "الفاتورة", order.InvoiceId is { } invoice
                ? $"{invoice}  (أمر {order.Id})"
                : $"أمر {order.Id}"),
            (settings.StickerShowDate, "الاستلام", (order.ReceivedAt ?? DateTime.Now).ToString("yyyy/MM/dd")),
            (settings.StickerShowCost, "التكلفة", ReceiptLayout.Money(order.Total))
        };

        // Array order is print order. The invoice field always has text because it falls back to
        // the order id.
        foreach ((bool visible, string label, string? value) in fields)
        {
            if (!visible || string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            content.Children.Add(Field(label, value, fontSize));
        }

        // Frame fits the collected fields into the label; too many fields shrink the whole block
        // rather than being cut off.
        return Frame(content, LabelSize(settings));
    }

    /// <summary>مساحة الملصق بوحدات العرض، محسوبة من أبعاده بالمليمتر.</summary>
    public static Size LabelSize(AppSettings settings)
        => new(
            Valid(settings.StickerWidth, DefaultWidthMm) * PrintHelper.DipPerMillimetre,
            Valid(settings.StickerHeight, DefaultHeightMm) * PrintHelper.DipPerMillimetre);

    private static double FontSize(AppSettings settings) => Valid(settings.StickerFontSize, DefaultFontSize);

    /// <summary>
    /// Zero, negative and NaN values all fall back, because NaN &gt; 0 is false.
    /// </summary>
    private static double Valid(double value, double fallback) => value > 0 ? value : fallback;

    private static FrameworkElement Frame(StackPanel content, Size size)
    {
        // With 1.5 mm padding, a 50 mm label leaves content 47 mm wide. Math.Max keeps the width
        // at least 1 when the label is narrower than the padding. Vertical padding is 70% of the
        // horizontal padding.
        const double paddingDpx = PaddingMm * PrintHelper.DipPerMillimetre;
        content.Width = Math.Max(1, size.Width - 2 * paddingDpx);

        Border border = new()
        {
            Width = size.Width,
            Height = size.Height,
            Background = WpfBrushes.White,
            Padding = new Thickness(paddingDpx, paddingDpx * 0.7, paddingDpx, paddingDpx * 0.7),
            FlowDirection = FlowDirection.RightToLeft
        };

        // يُصغَّر المحتوى عند الحاجة ليظهر كاملاً علواً وعرضاً.
        Viewbox fit = new()
        {
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            VerticalAlignment = VerticalAlignment.Top,
            Child = content
        };

        // The Viewbox only shrinks, so content that already fits keeps its natural size and sits
        // at the top.
        border.Child = fit;
        return border;
    }

    /// <summary>حقل الملصق: عنوان وقيمة.</summary>
    private static Grid Field(string label, string value, double font)
    {
        // The label column sizes to its text and never wraps. The value column takes the remaining
        // width and wraps long text such as a problem description.
        Grid row = new()
        {
            Margin = new Thickness(0, 0, 0, 1)
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        TextBlock labelBlock = Line(label + ":", font, FontWeights.Bold, TextAlignment.Left);
        labelBlock.TextWrapping = TextWrapping.NoWrap;
        TextBlock valueBlock = Line(value, font, FontWeights.SemiBold, TextAlignment.Left);
        // Small gap between label and value so the two texts don't touch.
        valueBlock.Margin = new Thickness(3, 0, 0, 0);
        Grid.SetColumn(valueBlock, 1);

        row.Children.Add(labelBlock);
        row.Children.Add(valueBlock);
        return row;
    }

    /// <summary>
    /// صورة الباركود بتنسيق CODE 128.
    /// </summary>
    private static void AddBarcode(StackPanel content, string code)
    {
        // The barcode is generated at 360×60 pixels, then stretched to the content width and a 5.5
        // mm height. A null result adds no barcode, and the label still prints with name and
        // price.
        var barcode = PrintHelper.CreateBarcode(code, ZXing.BarcodeFormat.CODE_128, 360, 60);
        if (barcode is null)
        {
            return;
        }

        content.Children.Add(new Image
        {
            Source = barcode,
            Height = 5.5 * PrintHelper.DipPerMillimetre,
            Stretch = Stretch.Fill,
            Margin = new Thickness(4, PaddingMm * PrintHelper.DipPerMillimetre, 4, 0),
            // الباركود يُعرض من اليسار إلى اليمين دائماً.
            FlowDirection = FlowDirection.LeftToRight
        });
    }

    /// <summary>
    /// Every text block gets black text, the Arabic print font and wrapping; Field turns wrapping
    /// off for labels.
    /// </summary>
    private static TextBlock Line(string text, double size, FontWeight weight, TextAlignment alignment)
        => new()
        {
            Text = text,
            FontFamily = PrintHelper.ArabicFont,
            FontSize = size,
            FontWeight = weight,
            Foreground = WpfBrushes.Black,
            TextAlignment = alignment,
            TextWrapping = TextWrapping.Wrap
        };

    /// <summary>
    /// Blank parts are dropped, so a missing device type yields just the device name with no
    /// separator. If both are blank the result is empty, which hides the device field.
    /// </summary>
    private static string Join(string? first, string? second)
        => string.Join(" - ", new[] { first, second }.Where(s => !string.IsNullOrWhiteSpace(s)));
}
