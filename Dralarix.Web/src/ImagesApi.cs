/*
 * Exposes authenticated image endpoints under /api. They list a device's images with the
 * per-device cap, return one stored image as JPEG (inline or as a download), and upload new images
 * for a device. Each handler creates its own unit of work from the injected factory and disposes
 * it when the request ends. Uploads run their permission, form, size and quota checks before any
 * image is added. Each file's bytes then pass through DeviceImageCodec.PrepareAsync, and the
 * additions are committed in one CommitAsync call.
 */
using Microsoft.AspNetCore.Routing;
using Microsoft.Net.Http.Headers;
using Dralarix.Core.Entities;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;
using Dralarix.Services.Security;

namespace Dralarix.Web.Api;

internal static class ImagesApi
{
    public static void Map(WebApplication app)
    {
        // Every route in this group requires an authenticated user; of these handlers, only the
        // upload checks specific permissions.
        var api = app.MapGroup("/api").RequireAuthorization();

        api.MapGet("/devices/{id:int}/images", async (int id, Func<IUnitOfWork> unitOfWorkFactory) =>
        {
            await using var unitOfWork = unitOfWorkFactory();

            // Only Id and CreatedAt are projected, and each entry's url points at the single-image
            // route below.
            var items = unitOfWork.Images.Query(false)
                .Where(i => i.DeviceId == id)
                .OrderBy(i => i.Id)
                .Select(i => new { i.Id, i.CreatedAt })
                .ToList();

            return Results.Json(new
            {
                max = DeviceImage.MaxPerDevice,
                images = items.Select(i => new { id = i.Id, createdAt = i.CreatedAt, url = $"/api/images/{i.Id}" })
            });
        });

        api.MapGet("/images/{imageId:int}", async (int imageId, bool? download, Func<IUnitOfWork> unitOfWorkFactory, HttpContext context) =>
        {
            await using var unitOfWork = unitOfWorkFactory();

            var image = await unitOfWork.Images.GetByIdAsync(imageId);
            if (image is null)
                return Results.NotFound(new { message = "الصورة غير موجودة" });

            // The cache header is set only when the image exists, allowing private caching for
            // 86400 seconds (one day).
            context.Response.Headers.CacheControl = "private, max-age=86400";

            // Passing download=true adds a file name, so the image is sent as an attachment;
            // either way the content type is image/jpeg.
            return download == true
                ? Results.File(image.Content, "image/jpeg", $"device-{image.DeviceId}-photo-{image.Id}.jpg")
                : Results.File(image.Content, "image/jpeg");
        });

        api.MapPost("/devices/{id:int}/images", async (
            int id,
            HttpRequest request,
            IUserSession session,
            Func<IUnitOfWork> unitOfWorkFactory) =>
        {
            var user = ApiCommon.User(session);
            // Either permission is enough; only when both are missing is Demand invoked, with
            // CanAddOrder as the required permission.
            if (!user.Has(u => u.CanAddOrder) && !user.Has(u => u.CanChangeStatus))
                ApiCommon.Demand(session, u => u.CanAddOrder, "إرفاق صور للأجهزة");

            if (!request.HasFormContentType)
                throw new BusinessRuleException("أرسل الصور كنموذج ملفات (multipart/form-data)");

            var form = await request.ReadFormAsync();
            // Empty file parts are dropped first, so a form holding only empty files fails the
            // count check below.
            var files = form.Files.Where(f => f.Length > 0).ToList();

            if (files.Count == 0)
                throw new BusinessRuleException("اختر صورة واحدة على الأقل");

            // 26214400 bytes is 25 × 1024 × 1024, and one oversized file rejects the whole batch.
            if (files.Any(f => f.Length > 26214400L))
                throw new BusinessRuleException("حجم الصورة كبير جداً (الحد 25 م.ب)");

            await using var unitOfWork = unitOfWorkFactory();

            var device = await unitOfWork.Devices.GetByIdAsync(id);
            if (device is null)
                throw new BusinessRuleException("أمر الصيانة غير موجود");

            var existing = await unitOfWork.Images.CountAsync(i => i.DeviceId == id);
            var remaining = DeviceImage.MaxPerDevice - existing;

            // The batch is rejected rather than trimmed: with a cap of 10 and 8 stored, remaining
            // is 2, so sending 3 files fails.
            if (remaining <= 0 || files.Count > remaining)
                throw new BusinessRuleException(remaining <= 0
                    ? $"للجهاز {DeviceImage.MaxPerDevice} صور (الحد الأقصى)؛ لا يمكن إضافة المزيد"
                    : $"يمكن إضافة {remaining} صورة فقط لهذا الجهاز (الحد {DeviceImage.MaxPerDevice})");

            foreach (var file in files)
            {
                // Each file is buffered fully in memory before preparation.
                using var buffer = new MemoryStream();
                await file.CopyToAsync(buffer);
                var jpeg = await DeviceImageCodec.PrepareAsync(buffer.ToArray());

                await unitOfWork.Images.AddAsync(new DeviceImage { DeviceId = id, Content = jpeg });
            }

            await unitOfWork.CommitAsync();

            // The total comes from the count read before the inserts, not from a fresh query.
            return Results.Json(new { added = files.Count, total = existing + files.Count });
        });
    }
}
