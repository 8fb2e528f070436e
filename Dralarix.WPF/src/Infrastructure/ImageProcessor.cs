using Dralarix.Web;

namespace Dralarix.WPF.Infrastructure;

/// <summary>
/// Prepares picked images for storage.
/// </summary>
public class ImageProcessor : IImageProcessor
{
    /// <summary>
    /// Holds the file open only while it is encoded; the stream closes when the method returns.
    /// </summary>
    public byte[] PrepareForStorage(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        return DeviceImageCodec.Prepare(stream);
    }
}
