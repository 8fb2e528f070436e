/*
 * Holds a customer with its repair orders, and can reduce any phone string to its plain digits.
 */
namespace Dralarix.Core.Entities;

public class Customer
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;

    public string Phone { get; set; } = string.Empty;

    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    public ICollection<DeviceOrder> Devices { get; set; } = new List<DeviceOrder>();

    /// <summary>
    /// Keeps only the characters '0' through '9', and null gives an empty string, so "(07) 12-3"
    /// becomes "07123"; Arabic-Indic digits are also dropped.
    /// </summary>
    public static string NormalizePhone(string? phone)
        => phone is null ? string.Empty : new string(phone.Where(c => c is >= '0' and <= '9').ToArray());
}
