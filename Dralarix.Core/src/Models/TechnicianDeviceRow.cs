namespace Dralarix.Core.Models;

/// <summary>Device-based row of a technician's report.</summary>
public record TechnicianDeviceRow(
    int DeviceId,
    string Customer,
    string Device,
    DateTime? DeliveredAt,
    decimal LaborRevenue,
    decimal Commission);
