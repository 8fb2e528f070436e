/*
 * Names a device category and lists the repair orders assigned to it.
 */
namespace Dralarix.Core.Entities;

public class DeviceType
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;

    public ICollection<DeviceOrder> Devices { get; set; } = new List<DeviceOrder>();
}
