namespace Dralarix.Core.Entities;

/// <summary>صورة مرفقة بجهاز — 6 صور كحد أقصى لكل جهاز.</summary>
public class DeviceImage
{
    /// <summary>
    /// Upper bound per device; this entity does not enforce it, so callers must check the count
    /// before adding.
    /// </summary>
    public const int MaxPerDevice = 6;
    public int Id { get; set; }
    public int DeviceId { get; set; }
    public byte[] Content { get; set; } = [];
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
