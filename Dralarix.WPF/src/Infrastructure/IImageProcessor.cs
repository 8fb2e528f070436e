namespace Dralarix.WPF.Infrastructure;

public interface IImageProcessor
{
    /// <summary>
    /// يجهّز الصورة الموجودة في المسار المعطى للتخزين ويعيد بياناتها.
    /// </summary>
    byte[] PrepareForStorage(string filePath);
}
