using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZXing;
using ZXing.Common;

namespace Dralarix.Services.Printing;

/// <summary>
/// Shared printing pieces: the font, images, barcodes and silent printing to a named printer.
/// Everything here builds or prints WPF objects, so it runs on the UI thread.
/// </summary>
internal static class PrintHelper
{
    /// <summary>WPF device-independent units per millimetre (96 per inch, 25.4 mm per inch).</summary>
    public const double DipPerMillimetre = 96 / 25.4;

    /// <summary>Fonts with Arabic glyphs, in order of preference.</summary>
    public static readonly FontFamily ArabicFont = new("Segoe UI, Tahoma, Arial");

    /// <summary>
    /// Reads the image at once (OnLoad) so the file is not kept open; a missing or unreadable
    /// file gives null and the document prints without it.
    /// </summary>
    public static ImageSource? LoadImage(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return null;
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bitmap.UriSource = new Uri(Path.GetFullPath(path), UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Renders text as a barcode or QR code of the given pixel size; text the format cannot
    /// encode gives null.
    /// </summary>
    public static ImageSource? CreateBarcode(string text, BarcodeFormat format, int width, int height)
    {
        if (string.IsNullOrEmpty(text))
            return null;
        try
        {
            var writer = new BarcodeWriterPixelData
            {
                Format = format,
                Options = new EncodingOptions { Width = width, Height = height, Margin = 1, PureBarcode = true }
            };
            var pixels = writer.Write(text);
            var image = BitmapSource.Create(pixels.Width, pixels.Height, 96, 96, PixelFormats.Bgra32, null,
                pixels.Pixels, pixels.Width * 4);
            image.Freeze();
            return image;
        }
        catch (ArgumentException)
        {
            return null;
        }
        catch (WriterException)
        {
            return null;
        }
    }

    /// <summary>
    /// Prints a document of the given page width. A null page height lets the page follow the
    /// content (thermal rolls); the margin surrounds the content on every side.
    /// </summary>
    public static bool PrintLayout(FrameworkElement content, double pageWidth, double? fixedPageHeight,
        double margin, string? printerName, string jobName)
    {
        var page = new Border { Background = Brushes.White, Padding = new Thickness(margin), Child = content };
        page.Measure(new Size(pageWidth, double.PositiveInfinity));
        var height = fixedPageHeight ?? page.DesiredSize.Height;
        page.Width = pageWidth;
        page.Height = height;
        return PrintVisual(page, new Size(pageWidth, height), printerName, jobName);
    }

    /// <summary>
    /// Prints the visual without a dialog on one page of the given size. A blank printer name
    /// means the default printer; a printer that is missing or fails gives false.
    /// </summary>
    public static bool PrintVisual(FrameworkElement visual, Size size, string? printerName, string jobName)
    {
        try
        {
            using var server = new LocalPrintServer();
            using var queue = FindQueue(server, printerName);
            if (queue is null)
                return false;
            var ticket = queue.DefaultPrintTicket?.Clone() ?? new PrintTicket();
            ticket.PageMediaSize = new PageMediaSize(size.Width, size.Height);
            ticket.PageOrientation = PageOrientation.Portrait;
            visual.Measure(size);
            visual.Arrange(new Rect(size));
            visual.UpdateLayout();
            var dialog = new PrintDialog { PrintQueue = queue, PrintTicket = ticket };
            dialog.PrintVisual(visual, jobName);
            return true;
        }
        catch (Exception ex) when (ex is PrintSystemException or PrintDialogException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// The queue whose name or full name (\\server\printer for shared printers) matches.
    /// </summary>
    private static PrintQueue? FindQueue(LocalPrintServer server, string? printerName)
    {
        if (string.IsNullOrWhiteSpace(printerName))
            return server.DefaultPrintQueue;
        PrintQueue? found = null;
        foreach (var queue in server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections }))
        {
            if (found is null && (string.Equals(queue.FullName, printerName, StringComparison.OrdinalIgnoreCase)
                                  || string.Equals(queue.Name, printerName, StringComparison.OrdinalIgnoreCase)))
                found = queue;
            else
                queue.Dispose();
        }
        return found;
    }
}
