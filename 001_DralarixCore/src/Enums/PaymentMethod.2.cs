namespace Dralarix.Core.Enums;

public enum PaymentMethod
{
    /// <summary>نقدًا.</summary>
    Cash = 0,

    /// <summary>بطاقة.</summary>
    Card = 1,

    /// <summary>محفظة إلكترونية.</summary>
    Wallet = 2
}
