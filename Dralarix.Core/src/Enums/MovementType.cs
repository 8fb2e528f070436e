namespace Dralarix.Core.Enums;

public enum MovementType
{
    PurchaseIn = 0,
    IssuedToOrder = 1,
    ReturnFromOrder = 2,
    Waste = 3,
    /// <summary>
    /// Adjustment covers manual corrections outside purchase, order and waste flows.
    /// </summary>
    StockAdjustment = 4,
    /// <summary>The quantity an item starts with when it is first entered.</summary>
    OpeningBalance = 5
}
