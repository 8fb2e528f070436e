/*
 * Exposes two authenticated POST endpoints that print a device order's invoice or sticker on
 * printers configured on the counter computer. Each handler loads the order with its details and
 * the settings through LoadAsync, then passes both to CounterPrinter. CounterPrinter checks that
 * the matching printer name is set and runs the print call on the WPF application's dispatcher.
 * Every failure is reported as a BusinessRuleException, and success returns a JSON message.
 */
using Microsoft.AspNetCore.Http;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;
using Dralarix.Services;

namespace Dralarix.Web.Api;

/// <summary>
/// طباعة الفاتورة وملصق الجهاز من صفحة الموبايل على الطابعات الحرارية المضبوطة في إعدادات البرنامج —
/// البرنامج يبقى مفتوحاً على حاسوب المركز (WPF)؛ الجهاز يرسل والبرنامج يطبع.
/// </summary>
internal static class PrintApi
{
    public static void Map(WebApplication app)
    {
        // RequireAuthorization on the group applies to both routes mapped below it.
        var group = app.MapGroup("/api/print").RequireAuthorization();

        // The int route constraint means a non-numeric id does not match this endpoint at all.
        group.MapPost("/invoice/{id:int}", async (int id, Func<IUnitOfWork> unitOfWorkFactory,
                                                  ISettingsService settings, CounterPrinter printer) =>
        {
            var (order, config) = await LoadAsync(id, unitOfWorkFactory, settings);
            await printer.PrintInvoiceAsync(order, config);
            return Results.Json(new { Message = "أُرسل أمر طباعة الفاتورة للطابعة الرئيسية" });
        });

        group.MapPost("/sticker/{id:int}", async (int id, Func<IUnitOfWork> unitOfWorkFactory,
                                                  ISettingsService settings, CounterPrinter printer) =>
        {
            var (order, config) = await LoadAsync(id, unitOfWorkFactory, settings);
            await printer.PrintStickerAsync(order, config);
            return Results.Json(new { Message = "أُرسل أمر طباعة ملصق الجهاز للطابعة الرئيسية" });
        });
    }

    private static async Task<(Core.Entities.DeviceOrder Order, Core.Entities.AppSettings Settings)> LoadAsync(
        int id, Func<IUnitOfWork> unitOfWorkFactory, ISettingsService settings)
    {
        // A fresh unit of work is created per request and disposed when LoadAsync returns, after
        // the order has been read.
        await using var unitOfWork = unitOfWorkFactory();
        // An unknown id becomes a BusinessRuleException rather than a null order reaching the
        // printer.
        var order = await unitOfWork.Devices.GetWithDetailsAsync(id)
                    ?? throw new BusinessRuleException("أمر الصيانة غير موجود");
        var config = await settings.GetAsync(true);
        return (order, config);
    }
}

/// <summary>
/// تنفيذ الطباعة على حاسوب المركز — الطابعات الحرارية مقرونة بحاسوب المركز عبر حقل «الطابعة» في الإعدادات.
/// </summary>
public sealed class CounterPrinter
{
    private readonly IReceiptPrintService _receipts;
    private readonly IDeviceStickerPrintService _stickers;

    public CounterPrinter(IReceiptPrintService receipts, IDeviceStickerPrintService stickers)
    {
        _receipts = receipts;
        _stickers = stickers;
    }

    public Task PrintInvoiceAsync(Core.Entities.DeviceOrder order, Core.Entities.AppSettings settings)
    {
        if (string.IsNullOrWhiteSpace(settings.PrinterName))
        {
            throw new BusinessRuleException("لم تُحدَّد طابعة الفواتير في إعدادات البرنامج على حاسوب المركز");
        }
        return OnUiThreadAsync(() => _receipts.PrintReceipt(order, settings));
    }

    public Task PrintStickerAsync(Core.Entities.DeviceOrder order, Core.Entities.AppSettings settings)
    {
        if (string.IsNullOrWhiteSpace(settings.StickerPrinter))
        {
            throw new BusinessRuleException("لم تُحدَّد طابعة الملصقات في إعدادات البرنامج على حاسوب المركز");
        }
        return OnUiThreadAsync(() => _stickers.PrintDeviceSticker(order, settings));
    }

    private static async Task OnUiThreadAsync(Func<bool> print)
    {
        // Current is null when no WPF Application is running in this process, so printing is
        // refused before any printer is touched.
        var dispatcher = System.Windows.Application.Current?.Dispatcher
                         ?? throw new BusinessRuleException("برنامج المركز غير جاهز للطباعة");
        bool ok;
        try
        {
            // InvokeAsync runs the delegate on the UI thread and yields its bool result back to
            // the awaiting request.
            ok = await dispatcher.InvokeAsync(print);
        }
        catch (Exception ex) when (ex is not BusinessRuleException)
        {
            throw new BusinessRuleException("تعذرت الطباعة على طابعة المركز: " + ex.Message);
        }
        // A false result from the print service is also treated as a failure.
        if (!ok) throw new BusinessRuleException("لم تُنفذ الطباعة على طابعة المركز");
    }
}
