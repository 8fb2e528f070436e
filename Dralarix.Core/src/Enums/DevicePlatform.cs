namespace Dralarix.Core.Enums
{
    /// <summary>
    /// المنصة التي تنتمي إليها القطعة أو الخدمة، لترشيحها في أمر الصيانة
    /// عند اختيار نفس النوع من الجهاز المستلم (هواتف / أجهزة لوحية / حواسيب وماك).
    /// </summary>
    public enum DevicePlatform
    {
        /// <summary>
        /// All marks items shared by every platform; it is not a device type.
        /// </summary>
        All = 0,      // هواتف + لوحي + حواسيب وماك
        Android = 1,
        iOS = 2,
        Windows = 3,
        Mac = 4
    }

    public static class DevicePlatformExtensions
    {
        /// <summary>
        /// هل يجب عرض هذه القطعة/الخدمة عند صيانة جهاز من المنصة المحددة؟
        /// عندما تكون المنصة "الكل" (أو لم يُحدد جهاز) تدخل كل القطع في القائمة، أما
        /// عند اختيار جهاز محدد فتظهر القطع التي تنتمي لمنصته فقط.
        /// ملاحظة: الحواسيب والماك متطابقان بطبيعتهما، فيظهران تحت خيار "الحواسيب" الموحد.
        /// </summary>
        public static bool IsAvailableFor(this DevicePlatform itemPlatform, DevicePlatform? devicePlatform)
        {
            // With no device chosen, or an item marked All, every item is offered.
            if (devicePlatform is null || itemPlatform == DevicePlatform.All)
                return true;
            if (itemPlatform == DevicePlatform.All || itemPlatform == devicePlatform)
                return true;
            // Windows and Mac count as one computer family, so a Mac part shows for a Windows
            // device and the other way round.
            return IsComputer(itemPlatform) && IsComputer(devicePlatform.Value);
        }

        private static bool IsComputer(DevicePlatform platform)
            => platform == DevicePlatform.Windows || platform == DevicePlatform.Mac;
    }
}
