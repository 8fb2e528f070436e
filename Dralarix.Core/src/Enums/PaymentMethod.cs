/*
 * Lists payment methods, where IsElectronic treats every non-cash method as electronic.
 */
namespace Dralarix.Core.Enums
{
    public enum PaymentMethod
    {
        Cash = 0,    // نقدي
        Card = 1,    // بطاقة / شبكة
        Wallet = 2   // محفظة إلكترونية
    }

    public static class PaymentMethodExtensions
    {
        public static bool IsElectronic(this PaymentMethod method) => method != PaymentMethod.Cash;
    }
}
