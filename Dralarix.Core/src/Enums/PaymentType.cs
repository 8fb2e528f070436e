namespace Dralarix.Core.Enums;

public enum PaymentType
{
    /// <summary>عربون.</summary>
    Deposit = 0,

    /// <summary>دفعة نهائية عند تسليم الجهاز.</summary>
    FinalDelivery = 1,

    /// <summary>دفعة جزئية لاحقة (تقسيط).</summary>
    Installment = 2,

    /// <summary>استرجاع.</summary>
    Refund = 3,
}
