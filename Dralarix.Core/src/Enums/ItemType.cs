/*
 * Separates spare parts, which are stock-checked, from services, which are exempt from stock
 * checks.
 */
namespace Dralarix.Core.Enums;

public enum ItemType
{
    SparePart = 0,
    Service = 1
}
