/*
 * Builds a printable receipt as a tree of WPF elements inside one right-to-left StackPanel sized
 * to the chosen paper. A caller gets an instance from For, chains the public section methods, and
 * finally reads Content; each section method appends its elements to the root panel in call order
 * and returns the same instance. Thermal paper gets an 80 mm width with no fixed height. The other
 * size gets a 148 mm width, a 210 mm height and fonts scaled by 1.18. Private helpers build text
 * lines, key/value rows and table rows, and switch numbers and non-Arabic values to left-to-right
 * flow so their characters keep their own order inside the right-to-left page.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;

namespace Dralarix.Services.Printing;

/// <summary>
/// Each fluent call changes _root in place, so every receipt needs its own instance from For.
/// </summary>
internal sealed class ReceiptLayout
{
    public const string Currency = "د.ع";
    /// <summary>
    /// The single container all sections are appended to; its children inherit its right-to-left
    /// flow unless they set their own.
    /// </summary>
    private readonly StackPanel _root;
    /// <summary>
    /// Multiplier applied to every base font size through Size: 1 on thermal and 1.18 otherwise, so
    /// Size(10) gives 11.8 on the larger paper.
    /// </summary>
    private readonly double _fontScale;
    private static readonly Brush Ink = Brushes.Black;
    /// <summary>
    /// Muted colours secondary text, Rule draws thin separators and row borders, and Shade fills
    /// header rows and the highlighted total.
    /// </summary>
    private static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55));
    private static readonly Brush Rule = new SolidColorBrush(Color.FromRgb(0x99, 0x99, 0x99));
    private static readonly Brush Shade = new SolidColorBrush(Color.FromRgb(0xEC, 0xEC, 0xEC));

    private ReceiptLayout(ReceiptPaperSize paper)
    {
        Paper = paper;
        IsThermal = paper == ReceiptPaperSize.Thermal;
        // PrintHelper.DipPerMillimetre is 96 / 25.4, the number of WPF device-independent units per
        // millimetre, so 80 mm gives about 302.4 units and 148 mm about 559.4 units.
        PageWidth = (IsThermal ? 80 : 148) * PrintHelper.DipPerMillimetre;
        Margin = (IsThermal ? 4 : 9) * PrintHelper.DipPerMillimetre;
        _fontScale = IsThermal ? 1 : 1.18;
        // The panel width leaves a margin on both sides: on thermal 302.4 - 2 × 15.1 ≈ 272.2
        // units, on the larger paper 559.4 - 2 × 34.0 ≈ 491.3 units.
        _root = new StackPanel
        {
            Width = PageWidth - (2 * Margin),
            FlowDirection = FlowDirection.RightToLeft
        }.WithFont();
    }

    public ReceiptPaperSize Paper { get; }
    public bool IsThermal { get; }
    public double PageWidth { get; }
    public double Margin { get; }
    /// <summary>
    /// Null on thermal, where no page height is fixed; otherwise 210 mm, about 793.7 units.
    /// </summary>
    public double? FixedPageHeight => IsThermal ? null : 210 * PrintHelper.DipPerMillimetre;
    /// <summary>
    /// Only the paper size is read from the settings here; the other settings are passed to Header
    /// separately.
    /// </summary>
    public static ReceiptLayout For(AppSettings settings) => new(settings.ReceiptPaperSize);
    public FrameworkElement Content => _root;
    private double Size(double baseSize) => baseSize * _fontScale;
    /// <summary>
    /// Number formats with en-US grouping and no decimals, so 1234567.6m becomes "1,234,568", and
    /// Money appends a space and the Currency constant.
    /// </summary>
    public static string Money(decimal value) => $"{Number(value)} {Currency}";
    public static string Number(decimal value) => value.ToString("N0", CultureInfo.GetCultureInfo("en-US"));

    public ReceiptLayout Header(AppSettings settings)
    {
        // The logo is optional: when LoadImage returns null the header starts directly with the
        // shop name.
        var logo = PrintHelper.LoadImage(settings.ShopLogoPath);
        if (logo is not null)
        {
            // Left-to-right flow keeps the image from being mirrored by the right-to-left root.
            Add(new Image
            {
                Source = logo,
                Stretch = Stretch.Uniform,
                MaxHeight = (IsThermal ? 18 : 22) * PrintHelper.DipPerMillimetre,
                MaxWidth = (IsThermal ? 48 : 60) * PrintHelper.DipPerMillimetre,
                HorizontalAlignment = HorizontalAlignment.Center,
                FlowDirection = FlowDirection.LeftToRight
            }, 0, 4);
        }
        // The fallback name is used only when CompanyName is null; an empty string is printed as
        // an empty line.
        Add(TextLine(settings.CompanyName ?? "مركز الأمل", Size(19), FontWeights.Black, TextAlignment.Center), 0, 2);
        // Join drops blank parts at both levels, so Phone1 "P1", a null Phone2 and Address "A"
        // give "P1  |  A", and with both phones blank only the address remains.
        var contact = Join("  |  ", Join(" - ", settings.Phone1, settings.Phone2), settings.Address);
        if (contact.Length > 0) Add(TextLine(contact, Size(9), FontWeights.Normal, TextAlignment.Center, Muted), 0, 1);
        if (!string.IsNullOrWhiteSpace(settings.ReceiptHeader))
            Add(TextLine(settings.ReceiptHeader!, Size(9), FontWeights.Normal, TextAlignment.Center, Muted), 0, 1);
        Add(DoubleRule(), 6, 6);
        return this;
    }

    public ReceiptLayout TitleBand(string title)
    {
        var band = new Border
        {
            Background = Ink,
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(6, 4, 6, 4),
            Child = TextLine(title, Size(13), FontWeights.Bold, TextAlignment.Center, Brushes.White)
        };
        Add(band, 0, 6);
        return this;
    }

    /// <summary>
    /// Pairs with blank values are removed before layout, so the remaining items fill the grid
    /// without gaps.
    /// </summary>
    public ReceiptLayout Meta(params (string Key, string Value)[] items)
    {
        var shown = items.Where(i => !string.IsNullOrWhiteSpace(i.Value)).ToList();
        var columns = IsThermal ? 1 : 2;
        var grid = new Grid();
        for (var c = 0; c < columns; c++) grid.ColumnDefinitions.Add(new ColumnDefinition());
        for (var i = 0; i < shown.Count; i++)
        {
            // A new auto-height row starts at every index divisible by the column count: with two
            // columns, five items use rows 0 to 2, and item 4 sits alone in row 2, column 0.
            if (i % columns == 0) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var row = KeyValueRow(shown[i].Key, shown[i].Value, Size(9.5), false);
            // The 6-unit gap is split between the two cells of a row: a first-column cell gets it
            // on its right margin value and a second-column cell on its left, while a single
            // column gets no side margin; each cell also gets 1 unit below.
            row.Margin = new Thickness(i % columns == 0 ? 0 : 6, 0, i % columns == 0 && columns > 1 ? 6 : 0, 1);
            Grid.SetRow(row, i / columns);
            Grid.SetColumn(row, i % columns);
            grid.Children.Add(row);
        }
        Add(grid, 0, 6);
        return this;
    }

    public ReceiptLayout Section(string title)
    {
        var section = new StackPanel();
        section.Children.Add(TextLine(title, Size(10.5), FontWeights.Bold, TextAlignment.Left));
        section.Children.Add(new Border { Height = 1, Background = Rule, Margin = new Thickness(0, 2, 0, 3) });
        // Add replaces the top and bottom margins, so a section heading always has 4 units above
        // and none below.
        Add(section, 4, 0);
        return this;
    }

    public ReceiptLayout Rows(params (string Key, string Value)[] rows)
    {
        // Rows with blank values are skipped.
        foreach (var (key, value) in rows.Where(r => !string.IsNullOrWhiteSpace(r.Value)))
            Add(KeyValueRow(key, value, Size(10), false), 0, 2);
        // An empty Border acts as a 4-unit spacer after the rows and is added even when every row
        // was skipped.
        Add(new Border(), 0, 4);
        return this;
    }

    public ReceiptLayout Items(IReadOnlyCollection<ReceiptItem> items, string emptyText = "")
    {
        // An empty collection draws no table, only the optional muted empty text.
        if (items.Count == 0)
        {
            if (emptyText.Length > 0)
                Add(TextLine(emptyText, Size(9), FontWeights.Normal, TextAlignment.Center, Muted), 0, 6);
            return this;
        }
        var grid = new Grid();
        // Star widths share the width proportionally: on thermal the name column gets 2.6 of 6.0,
        // about 43 %, and on the larger paper 3.2 of 6.6, about 48 %.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(IsThermal ? 2.6 : 3.2, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.7, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
        // Row 0 is the header, so item rows are numbered from 1.
        AddTableRow(grid, 0, true, "البيان", "الكمية", "السعر (د.ع)", "الإجمالي (د.ع)");
        var row = 1;
        foreach (var item in items)
            AddTableRow(grid, row++, false, item.Name, item.Quantity.ToString(CultureInfo.InvariantCulture),
                Number(item.UnitPrice), Number(item.Total), item.Note);
        var card = new Border { BorderBrush = Rule, BorderThickness = new Thickness(0, 0, 0, 1), Child = grid };
        Add(card, 2, 6);
        return this;
    }

    public ReceiptLayout Table(IReadOnlyList<string> headers, IReadOnlyList<double> widths,
        IEnumerable<IReadOnlyList<string>> rows, ISet<int> numericColumns)
    {
        var grid = new Grid();
        foreach (var width in widths)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width, GridUnitType.Star) });
        // The header list is treated as row 0 of the combined list, so body rows start at index 1.
        var all = new[] { headers }.Concat(rows).ToList();
        for (var r = 0; r < all.Count; r++)
        {
            var header = r == 0;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // A full-width border is added before the cells of its row, so it is drawn behind them
            // as the header shading or the thin line above each body row.
            var shade = new Border
            {
                Background = header ? Shade : Brushes.Transparent,
                BorderBrush = header ? Brushes.Transparent : Rule,
                BorderThickness = header ? new Thickness(0) : new Thickness(0, 0.5, 0, 0)
            };
            Grid.SetRow(shade, r); Grid.SetColumnSpan(shade, widths.Count);
            grid.Children.Add(shade);
            // The column count comes from widths: extra values in a row are ignored, and a short
            // row leaves its last cells empty.
            for (var c = 0; c < all[r].Count && c < widths.Count; c++)
            {
                var weight = header ? FontWeights.Bold : FontWeights.Normal;
                // Body cells in numeric columns go through Numeric, and a numeric last column is
                // bold; header labels of numeric columns use Right, which under the right-to-left
                // root lines up with the left-aligned left-to-right numbers below them.
                var cell = !header && numericColumns.Contains(c)
                    ? Numeric(all[r][c], Size(8.5), c == widths.Count - 1 ? FontWeights.Bold : weight, TextAlignment.Left)
                    : TextLine(all[r][c], Size(8.5), weight, header && numericColumns.Contains(c) ? TextAlignment.Right : TextAlignment.Left);
                cell.Margin = new Thickness(2, 3, 2, 3);
                cell.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetRow(cell, r); Grid.SetColumn(cell, c);
                grid.Children.Add(cell);
            }
        }
        Add(new Border { BorderBrush = Rule, BorderThickness = new Thickness(0, 0, 0, 1), Child = grid }, 2, 6);
        return this;
    }

    public ReceiptLayout Totals(
        IEnumerable<(string Label, decimal? Value)> rows,
        (string Label, decimal Value) grand,
        (string Label, decimal Value)? highlight = null)
    {
        var block = new StackPanel();
        // Rows whose value is null are left out, and every amount is formatted by Money and marked
        // isAmount so it reads left to right.
        foreach (var row in rows.Where(r => r.Value is not null))
            block.Children.Add(KeyValueRow(row.Label, Money(row.Value!.Value), Size(10), false, isAmount: true));
        // A dark rule separates the partial rows from the larger bold grand total.
        block.Children.Add(new Border { Height = 1, Background = Ink, Margin = new Thickness(0, 4, 0, 4) });
        block.Children.Add(KeyValueRow(grand.Label, Money(grand.Value), Size(13), true, isAmount: true));
        // The optional highlight row is drawn in a shaded rounded box below the grand total.
        if (highlight is { } h)
        {
            block.Children.Add(new Border
            {
                Background = Shade,
                CornerRadius = new CornerRadius(3),
                Margin = new Thickness(0, 5, 0, 0),
                Padding = new Thickness(5, 3, 5, 3),
                Child = KeyValueRow(h.Label, Money(h.Value), Size(11.5), true, isAmount: true)
            });
        }
        var box = new Border
        {
            BorderBrush = Ink,
            BorderThickness = new Thickness(1.2),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(7, 5, 7, 6),
            Child = block
        };
        Add(box, 4, 8);
        return this;
    }

    public ReceiptLayout Box(string title, params (string Key, string Value)[] rows)
    {
        var block = new StackPanel();
        block.Children.Add(TextLine(title, Size(10.5), FontWeights.Bold, TextAlignment.Center));
        block.Children.Add(new Border { Height = 1, Background = Rule, Margin = new Thickness(0, 3, 0, 3) });
        // Rows with blank values are skipped, and every remaining row is drawn bold.
        foreach (var row in rows.Where(r => !string.IsNullOrWhiteSpace(r.Value)))
            block.Children.Add(KeyValueRow(row.Key, row.Value, Size(10), true));
        var box = new Border
        {
            BorderBrush = Ink,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(7, 5, 7, 5),
            Child = block
        };
        Add(box, 2, 8);
        return this;
    }

    public ReceiptLayout ScanBlock(string? trackingUrl, string barcodeText)
    {
        var block = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        // QR side length: 30 mm on thermal, about 113.4 units, and 28 mm otherwise, about 105.8
        // units; the 320 × 320 bitmap is scaled to this size.
        var qrSize = (IsThermal ? 30 : 28) * PrintHelper.DipPerMillimetre;
        // The QR code and its caption appear only when a URL is given and CreateBarcode returns an
        // image.
        if (!string.IsNullOrWhiteSpace(trackingUrl))
        {
            var qr = PrintHelper.CreateBarcode(trackingUrl, ZXing.BarcodeFormat.QR_CODE, 320, 320);
            if (qr is not null)
            {
                block.Children.Add(new Image
                {
                    Source = qr,
                    Width = qrSize,
                    Height = qrSize,
                    FlowDirection = FlowDirection.LeftToRight
                });
                block.Children.Add(TextLine("امسح الرمز لمتابعة حالة جهازك أونلاين", Size(9), FontWeights.SemiBold, TextAlignment.Center));
                block.Children.Add(new Border { Height = 5 });
            }
        }
        // The Code 128 bitmap is requested at 420 × 70 and stretched to 50 or 55 mm by 9 mm, with
        // barcodeText printed below it.
        var code = PrintHelper.CreateBarcode(barcodeText, ZXing.BarcodeFormat.CODE_128, 420, 70);
        if (code is not null)
        {
            block.Children.Add(new Image
            {
                Source = code,
                Width = (IsThermal ? 50 : 55) * PrintHelper.DipPerMillimetre,
                Height = 9 * PrintHelper.DipPerMillimetre,
                Stretch = Stretch.Fill,
                FlowDirection = FlowDirection.LeftToRight
            });
            block.Children.Add(TextLine(barcodeText, Size(9), FontWeights.Bold, TextAlignment.Center));
        }
        // The framed block is added even when neither image could be created, leaving only the
        // padded rules.
        Add(new Border
        {
            BorderBrush = Rule,
            BorderThickness = new Thickness(0, 1, 0, 1),
            Padding = new Thickness(0, 6, 0, 6),
            Child = block
        }, 4, 6);
        return this;
    }

    public ReceiptLayout Note(string? text)
    {
        // Blank or null text adds nothing.
        if (!string.IsNullOrWhiteSpace(text))
            Add(TextLine(text, Size(8.5), FontWeights.Normal, TextAlignment.Center, Muted), 2, 4);
        return this;
    }

    public ReceiptLayout Signatures(string first, string second)
    {
        // Signature lines are omitted on thermal paper.
        if (IsThermal) return this;
        var grid = new Grid { Margin = new Thickness(0, 14, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // The two blocks go into columns 0 and 2 through c * 2, with the fixed 24-unit column
        // between them as a gap; the 22-unit top margin on each line leaves room to sign above it.
        for (var c = 0; c < 2; c++)
        {
            var block = new StackPanel();
            block.Children.Add(new Border { Height = 1, Background = Ink, Margin = new Thickness(0, 22, 0, 3) });
            block.Children.Add(TextLine(c == 0 ? first : second, Size(9), FontWeights.SemiBold, TextAlignment.Center));
            Grid.SetColumn(block, c * 2);
            grid.Children.Add(block);
        }
        Add(grid, 0, 0);
        return this;
    }

    public ReceiptLayout Footer(string? footer = null)
    {
        // The optional footer text goes through Note, so a blank footer adds nothing.
        Note(footer);
        Add(TextLine("شكراً لثقتكم", Size(10), FontWeights.Bold, TextAlignment.Center), 4, 0);
        var stamp = TextLine("طُبع في ", Size(8), FontWeights.Normal, TextAlignment.Center, Muted);
        // The timestamp uses local time at layout and runs left to right so the digits and slashes
        // keep their order after the right-to-left prefix.
        stamp.Inlines.Add(new Run(DateTime.Now.ToString("yyyy/MM/dd HH:mm")) { FlowDirection = FlowDirection.LeftToRight });
        Add(stamp, 1, 0);
        return this;
    }

    /// <summary>
    /// Only the top and bottom margins are replaced; any left and right margins already set on the
    /// element are kept.
    /// </summary>
    private void Add(FrameworkElement element, double top, double bottom)
    {
        element.Margin = new Thickness(element.Margin.Left, top, element.Margin.Right, bottom);
        _root.Children.Add(element);
    }

    /// <summary>
    /// Text wraps by default and uses Ink when no brush is given; callers that need a single line
    /// turn wrapping off afterwards.
    /// </summary>
    private static TextBlock TextLine(string text, double size, FontWeight weight, TextAlignment alignment, Brush? brush = null)
        => new()
        {
            Text = text,
            FontSize = size,
            FontWeight = weight,
            TextAlignment = alignment,
            Foreground = brush ?? Ink,
            TextWrapping = TextWrapping.Wrap
        };

    /// <summary>
    /// The label sits in an auto-width column that never wraps, and the value fills the rest of the
    /// row.
    /// </summary>
    private static Grid KeyValueRow(string label, string value, double size, bool bold, bool isAmount = false)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var keyText = TextLine(label, size, bold ? FontWeights.Bold : FontWeights.Normal, TextAlignment.Left, bold ? Ink : Muted);
        keyText.TextWrapping = TextWrapping.NoWrap;
        keyText.Margin = new Thickness(0, 0, 0, 0);
        var valueText = TextLine(value, size, bold || isAmount ? FontWeights.Bold : FontWeights.SemiBold, TextAlignment.Right);
        valueText.Margin = new Thickness(8, 0, 0, 0);
        // Amounts and values without Arabic letters switch to left-to-right flow; Left under
        // left-to-right and the earlier Right under right-to-left both put the value on the same
        // side, so only its reading order changes.
        if (isAmount || !HasArabic(value))
        {
            valueText.FlowDirection = FlowDirection.LeftToRight;
            valueText.TextAlignment = TextAlignment.Left;
        }
        Grid.SetColumn(valueText, 1);
        grid.Children.Add(keyText);
        grid.Children.Add(valueText);
        return grid;
    }

    private void AddTableRow(Grid grid, int row, bool header, string name, string quantity, string price, string total, string? note = null)
    {
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var size = Size(9.5);
        var weight = header ? FontWeights.Bold : FontWeights.Normal;
        var nameStack = new StackPanel();
        nameStack.Children.Add(TextLine(name, size, header ? weight : FontWeights.SemiBold, TextAlignment.Left));
        if (!string.IsNullOrWhiteSpace(note))
            nameStack.Children.Add(TextLine(note, Size(8.5), FontWeights.Bold, TextAlignment.Left));
        var cells = header
            ? new UIElement[] { nameStack, TextLine(quantity, size, weight, TextAlignment.Center), TextLine(price, size, weight, TextAlignment.Right), TextLine(total, size, weight, TextAlignment.Right) }
            : new UIElement[] { nameStack, Numeric(quantity, size, weight, TextAlignment.Center), Numeric(price, size, weight, TextAlignment.Left), Numeric(total, size, FontWeights.Bold, TextAlignment.Left) };
        var shade = new Border
        {
            Background = header ? Shade : Brushes.Transparent,
            BorderBrush = header ? Brushes.Transparent : Rule,
            BorderThickness = header ? new Thickness(0) : new Thickness(0, 0.5, 0, 0)
        };
        Grid.SetRow(shade, row); Grid.SetColumnSpan(shade, 4);
        grid.Children.Add(shade);
        for (var c = 0; c < cells.Length; c++)
        {
            var cell = (FrameworkElement)cells[c];
            cell.Margin = new Thickness(3, header ? 3 : 4, 3, header ? 3 : 4);
            cell.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetRow(cell, row); Grid.SetColumn(cell, c);
            grid.Children.Add(cell);
        }
    }

    /// <summary>
    /// Numbers never wrap; unless centred they flow left to right and align left, which places them
    /// on the same side as a Right-aligned header under the right-to-left root.
    /// </summary>
    private static TextBlock Numeric(string text, double size, FontWeight weight, TextAlignment alignment)
    {
        var block = TextLine(text, size, weight, alignment);
        block.TextWrapping = TextWrapping.NoWrap;
        if (alignment != TextAlignment.Center)
        {
            block.FlowDirection = FlowDirection.LeftToRight;
            block.TextAlignment = TextAlignment.Left;
        }
        return block;
    }

    private static FrameworkElement DoubleRule()
        => new StackPanel
        {
            Children =
            {
                new Border { Height = 1.5, Background = Ink },
                new Border { Height = 0.8, Background = Ink, Margin = new Thickness(0, 1.5, 0, 0) }
            }
        };

    /// <summary>
    /// Only the basic Arabic block U+0600 to U+06FF counts, so "ABC-12" returns false and is shown
    /// left to right by KeyValueRow.
    /// </summary>
    private static bool HasArabic(string text) => text.Any(c => c is >= '\u0600' and <= '\u06FF');
    /// <summary>
    /// Wraps the text in the Unicode left-to-right embedding and pop-directional-formatting marks
    /// so it keeps left-to-right order when placed inside right-to-left text.
    /// </summary>
    public static string Ltr(string text) => "\u202A" + text + "\u202C";
    /// <summary>
    /// Null, empty and whitespace parts are dropped before joining, so no doubled separators
    /// appear, and all-blank input gives an empty string.
    /// </summary>
    public static string Join(string separator, params string?[] parts)
        => string.Join(separator, parts.Where(p => !string.IsNullOrWhiteSpace(p)));
}
