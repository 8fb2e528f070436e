/*
 * Creates an invoice for one new device in three phases: a serialized save, a tracking sync that
 * may fail, then printing. The save runs under CreateGate, so expiring old SavedRequests entries,
 * checking for a repeated request id and recording the new one happen as a single step, and two
 * requests with the same id cannot both create an invoice. Tracking and printing run after the
 * gate is released. Printing reads each device back through its own unit of work.
 */
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;

namespace Dralarix.Web.Api;

internal static partial class OrdersApi
{
    /// <summary>
    /// Opens one device on a new invoice, as the desk's intake screen does: the invoice is saved
    /// through the order service, tracking is linked (waiting at most TrackingWait), then the
    /// counter printers print what the settings ask for. A repeated request id answers with the
    /// saved bill.
    /// </summary>
    private static async Task<IResult> CreateOrder(CreateOrderRequest request, IUserSession session, IOrderService orders,
        Func<IUnitOfWork> unitOfWorkFactory, ISettingsService settings, ICloudTrackingService tracking, CounterPrinter printer)
    {
        ApiCommon.Demand(session, u => u.CanAddOrder, "استلام جهاز جديد");
        var user = ApiCommon.User(session);
        // With a null id, both the lookup and the recording below are skipped, so such requests
        // are never matched as repeats.
        var requestId = NullIfEmpty(request.RequestId);

        ServiceInvoice invoice;
        await CreateGate.WaitAsync();
        try
        {
            // Entries older than RequestKeyLifetime are swept on every call before the lookup, so
            // a retry after that span creates a second invoice instead of returning the saved one.
            foreach (var old in SavedRequests.Where(r => DateTime.Now - r.Value.SavedAt > RequestKeyLifetime))
                SavedRequests.TryRemove(old.Key, out _);
            // A repeat returns the stored ids with empty Printed and Errors, and tracking and
            // printing are not run again.
            if (requestId is not null && SavedRequests.TryGetValue(requestId, out var saved))
                return Results.Json(new { saved.InvoiceId, saved.OrderId, Printed = Array.Empty<string>(), Errors = Array.Empty<string>() });

            // Missing lines become an empty list, so an order with labor only still resolves.
            var lines = await ResolveLinesAsync(request.Lines ?? [], unitOfWorkFactory);
            // A blank lock value forces DeviceLockType.None whatever LockType was sent.
            // IsWarrantyClaim follows only from whether WarrantyOfDeviceId is present.
            var order = new DeviceOrder
            {
                DeviceName = request.DeviceName?.Trim() ?? string.Empty,
                DeviceTypeId = request.DeviceTypeId,
                DeviceLockType = string.IsNullOrWhiteSpace(request.LockValue) ? DeviceLockType.None : request.LockType,
                DeviceLockValue = NullIfEmpty(request.LockValue),
                Accessories = NullIfEmpty(request.Accessories),
                Problem = request.Problem?.Trim(),
                Notes = NullIfEmpty(request.Notes),
                LaborCost = request.LaborCost,
                Discount = request.Discount,
                TechnicianId = request.TechnicianId,
                IsWarrantyClaim = request.WarrantyOfDeviceId is not null,
                WarrantyOfDeviceId = request.WarrantyOfDeviceId,
                IsDiagnosisOnly = request.IsDiagnosisOnly,
            };
            // A missing customer name is saved as an empty string, not null. Exactly one
            // NewDeviceRequest is passed.
            invoice = await orders.CreateInvoiceAsync(request.CustomerName?.Trim() ?? string.Empty,
                NullIfEmpty(request.CustomerPhone), [new NewDeviceRequest(order, lines)], request.Deposit,
                user.UserName, request.PaymentMethod);
            // The id is recorded only after the save returns, so a failed save leaves it free for
            // a retry.
            if (requestId is not null)
                SavedRequests[requestId] = (invoice.Id, invoice.Devices.FirstOrDefault()?.Id, DateTime.Now);
        }
        finally
        {
            // Released in finally, so a throwing save does not block every later order creation.
            CreateGate.Release();
        }

        var deviceIds = invoice.Devices.Select(d => d.Id).ToList();
        // Any exception here, including the cancellation when the timeout expires, is caught
        // below, so the reply and printing still go ahead.
        try
        {
            // Tracking ids go on the receipt and sticker; without them in time the worker links them later.
            using var timeout = new CancellationTokenSource(TrackingWait);
            await tracking.SyncDevicesAsync(deviceIds, timeout.Token);
        }
        catch (Exception)
        {
            // Linking never fails the save.
        }

        var printed = new List<string>();
        var errors = new List<string>();
        // Settings are read once and shared by the print calls of every device.
        var config = await settings.GetAsync(true);
        await using (var unitOfWork = unitOfWorkFactory())
        {
            foreach (var id in deviceIds)
            {
                // A device that cannot be found is skipped, adding nothing to Printed or Errors.
                if (await unitOfWork.Devices.GetWithDetailsAsync(id) is not { } device) continue;
                await TryPrintAsync(config.AutoPrintOnSave, () => printer.PrintInvoiceAsync(device, config), "الفاتورة", printed, errors);
                await TryPrintAsync(config.AutoPrintDeviceSticker, () => printer.PrintStickerAsync(device, config), "ملصق الجهاز", printed, errors);
            }
        }

        // Cast to int? makes FirstOrDefault give null rather than 0 when no device ids exist.
        return Results.Json(new { InvoiceId = invoice.Id, OrderId = deviceIds.Cast<int?>().FirstOrDefault(), Printed = printed, Errors = errors });
    }
}
