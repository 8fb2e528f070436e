namespace Dralarix.Core.Entities;

/// <summary>فاتورة تجميعية — مجموعة من أوامر الصيانة (DeviceOrder) في فاتورة واحدة.</summary>
public class ServiceInvoice
{
    public int Id { get; set; }

    public string? CreatedBy { get; set; }

    /// <summary>الأوامر المنتمية لهذه الفاتورة.</summary>
    public ICollection<DeviceOrder> Devices { get; set; } = new List<DeviceOrder>();

    /// <summary>مجموع إجماليات الأوامر المنتمية.</summary>
    public decimal Total => Devices.Sum(d => d.Total);

    public int? CustomerId { get; set; }

    /// <summary>
    /// Copied onto the invoice so it still shows a customer when CustomerId is null.
    /// </summary>
    public string CustomerName { get; set; } = string.Empty;
    public string CustomerPhone { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public Customer? Customer { get; set; }
}
