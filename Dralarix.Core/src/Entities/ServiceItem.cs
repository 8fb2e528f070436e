/*
 * Prices a named service for a device platform with both its cost and its selling price; the
 * platform defaults to All.
 */
using Dralarix.Core.Enums;

namespace Dralarix.Core.Entities;

public class ServiceItem
{
    public int Id { get; set; }
    public string ServiceName { get; set; } = string.Empty;
    public decimal Cost { get; set; }
    public decimal Price { get; set; }
    public DevicePlatform Platform { get; set; } = DevicePlatform.All;
}
