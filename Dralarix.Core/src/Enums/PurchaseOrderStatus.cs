/*
 * Stages of a purchase order; new orders start as Draft.
 */
namespace Dralarix.Core.Enums;

public enum PurchaseOrderStatus
{
    Draft = 0,
    Ordered = 1,
    Closed = 2
}
