namespace Dralarix.Core.Enums
{
    public enum PaymentMethod
    {
        Cash,    // نقدي
        Card,    // بطاقة / شبكة
        Wallet   // محفظة إلكترونية
    }

    public static class PaymentMethodExtensions
    {
        /// <summary>
        /// Anything that is not cash counts as electronic, so a new method added later will count
        /// as electronic too.
        /// </summary>
        public static bool IsElectronic(this PaymentMethod method) => method != PaymentMethod.Cash;
    }
}
