using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Processing;

namespace Dralarix.Web;

/// <summary>
/// تجهيز صور حالة الجهاز للتخزين: JPEG مصغّر بالاتجاه الصحيح، كما تُعرض وتُنزَّل (image/jpeg).
/// </summary>
public static class DeviceImageCodec
{
    /// <summary>The longer side of a stored photo; phone photos are shrunk to it.</summary>
    private const int MaxSide = 1600;

    private static readonly JpegEncoder Encoder = new() { Quality = 80 };

    /// <summary>
    /// The stored JPEG of the picture in <paramref name="source"/>. A file that is no readable
    /// picture throws NotSupportedException, one of the read failures the desktop reports.
    /// </summary>
    public static byte[] Prepare(Stream source)
    {
        Image image;
        try
        {
            image = Image.Load(source);
        }
        catch (ImageFormatException ex)
        {
            throw new NotSupportedException("الملف ليس صورة مدعومة", ex);
        }

        using (image)
        {
            // Phones store the camera's turn in EXIF; apply it, then drop the metadata (location too).
            image.Mutate(x => x.AutoOrient());
            if (image.Width > MaxSide || image.Height > MaxSide)
                image.Mutate(x => x.Resize(new ResizeOptions { Mode = ResizeMode.Max, Size = new Size(MaxSide, MaxSide) }));
            image.Metadata.ExifProfile = null;
            image.Metadata.XmpProfile = null;

            using var output = new MemoryStream();
            image.SaveAsJpeg(output, Encoder);
            return output.ToArray();
        }
    }

    /// <summary><see cref="Prepare"/> off the request thread, for uploaded bytes.</summary>
    public static Task<byte[]> PrepareAsync(byte[] content) =>
        Task.Run(() => Prepare(new MemoryStream(content)));
}
