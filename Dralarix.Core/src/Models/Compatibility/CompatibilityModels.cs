/*
 * Matches a search text against the compatible model lists of reference devices, and maps part and
 * category names to icon identifiers. MatchDevices normalizes the term and each model with
 * Normalize, keeps at most one hit per device, and wraps it in a CompatibilityMatchResult whose
 * avatar letter comes from the resolved part names or the device name. CompatibilityCategory and
 * CompatibilityPart compute IconKind from Name on every read, using keyword checks where the first
 * rule that hits decides. GenerateSearchAliases separately builds case and spacing variants of a
 * term. The helpers are static and work only on their arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dralarix.Core.Entities;

namespace Dralarix.Core.Models.Compatibility
{
    /// <summary>
    /// جهاز مرجعي بأسماء الموديلات المتوافقة معه.
    /// </summary>
    public class CompatibilityDevice
    {
        public string? Name { get; set; }
        /// <summary>
        /// MatchDevices skips a device whose list is null or empty. Within the list, order matters,
        /// because the first model that matches is the one reported.
        /// </summary>
        public List<string> CompatibleModels { get; set; } = new();
    }

    /// <summary>
    /// تصنيف في محفظة التوافق. Id is text, so the page can pass an empty one when none is chosen.
    /// </summary>
    public class CompatibilityCategory
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Recomputed from Name on each read, so renaming a category changes its icon with no extra
        /// step.
        /// </summary>
        public string IconKind => CompatibilityHelper.ResolveCategoryIconKind(Name);
    }

    /// <summary>
    /// قطعة ضمن تصنيف، يُبحث في الموديلات المتوافقة معها.
    /// </summary>
    public class CompatibilityPart
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string IconKind => CompatibilityHelper.ResolvePartIconKind(Name);
    }

    /// <summary>
    /// يمثل تطابقاً مكتشفاً للموديل ضمن جهاز متوافق.
    /// </summary>
    public class CompatibilityMatchResult
    {
        public CompatibilityDevice Device { get; set; } = new();
        public string MatchingModel { get; set; } = string.Empty;
        public string PieceNames { get; set; } = string.Empty;
        /// <summary>
        /// This default is kept only when the object is built directly. MatchDevices always sets
        /// its own value.
        /// </summary>
        public string AvatarText { get; set; } = "ت";

        /// <summary>
        /// Falls back to the model text that matched when the device has no usable name, so the
        /// label is never blank for results built by MatchDevices.
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(Device.Name) ? MatchingModel : Device.Name!;
    }

    /// <summary>
    /// نتيجة البحث العالمي المتدرج في محفظة التوافق.
    /// </summary>
    public class GlobalSearchResult
    {
        public List<CompatibilityMatchResult> Matches { get; set; } = new();
        public int ScannedCount { get; set; }
        public bool IsFinished { get; set; }
        public string StatusMessage { get; set; } = string.Empty;
    }

    /// <summary>
    /// مساعد توليد مصطلحات التطابق والتنسيق لقطع المحفظة.
    /// </summary>
    public static class CompatibilityHelper
    {
        /// <summary>
        /// ينظف النص من المسافات ويحوله إلى أحرف صغيرة.
        /// </summary>
        public static string Normalize(string input)
        {
            // Only the plain space character is removed, so tabs or other whitespace inside the
            // text still count in comparisons. Null or blank input gives an empty string.
            if (string.IsNullOrWhiteSpace(input)) return string.Empty;
            return input.ToLowerInvariant().Replace(" ", string.Empty);
        }

        /// <summary>
        /// مطابقة المصطلح في النظام العالمي.
        /// </summary>
        /// <param name="devices">قائمة الأجهزة المرجعية.</param>
        /// <param name="term">نص البحث.</param>
        /// <param name="pieceNamesResolver">دالة لاسترجاع أسماء القطع المرتبطة بالجهاز.</param>
        public static List<CompatibilityMatchResult> MatchDevices(
            IEnumerable<CompatibilityDevice> devices,
            string term,
            Func<CompatibilityDevice, string?>? pieceNamesResolver = null)
        {
            // A blank term returns an empty list rather than matching every model.
            if (string.IsNullOrWhiteSpace(term)) return new List<CompatibilityMatchResult>();

            // The same Normalize is applied to both sides, so comparison ignores case and spaces.
            // For example, the term "A 52" becomes "a52" and matches the model "Galaxy A52s",
            // which normalizes to "galaxya52s".
            var normalizedTerm = Normalize(term.Trim());
            var matches = new List<CompatibilityMatchResult>();

            foreach (var device in devices)
            {
                if (device.CompatibleModels == null || !device.CompatibleModels.Any()) continue;

                // FirstOrDefault stops at the first containing model, so a device appears at most
                // once however many of its models match. The original model text, not the
                // normalized one, is stored as MatchingModel.
                var matchingModel = device.CompatibleModels.FirstOrDefault(m => 
                    !string.IsNullOrEmpty(m) && Normalize(m).Contains(normalizedTerm));

                if (matchingModel != null)
                {
                    // The resolver runs only for matched devices. A missing resolver, or a null
                    // return from it, both become an empty string.
                    var pieceNames = pieceNamesResolver?.Invoke(device) ?? string.Empty;
                    // The avatar is the first character of the trimmed part names. Without part
                    // names it is the first character of the trimmed device name, and without both
                    // it is the fixed default letter.
                    var avatarText = !string.IsNullOrWhiteSpace(pieceNames) 
                        ? pieceNames.Trim().Substring(0, 1) 
                        : (!string.IsNullOrWhiteSpace(device.Name) ? device.Name.Trim().Substring(0, 1) : "ت");

                    matches.Add(new CompatibilityMatchResult
                    {
                        Device = device,
                        MatchingModel = matchingModel,
                        PieceNames = pieceNames,
                        AvatarText = avatarText
                    });
                }
            }

            return matches;
        }

        /// <summary>
        /// توليد صيغ بديلة مترابطة وصحيحة للكلمة المفتاحية.
        /// </summary>
        /// <param name="term">الكلمة أو النص الأصلي.</param>
        /// <returns>قائمة بصيغ بديلة مترابطة منطقية وعملية.</returns>
        public static List<string> GenerateSearchAliases(string term)
        {
            if (string.IsNullOrWhiteSpace(term)) return new List<string>();
            string baseTerm = term.Trim();
            // The list holds up to six variants, and Distinct removes repeats while keeping
            // first-seen order. For example, "Note 10" yields six entries, while "abc" collapses
            // to just "abc" and "ABC".
            string noSpaces = baseTerm.Replace(" ", string.Empty);

            // صيغ مترابطة ومحفوظة: النص الأصلي، النص بدون مسافات، والأحرف الصغيرة والكبيرة
            return new List<string>
            {
                baseTerm,
                baseTerm.ToLowerInvariant(),
                baseTerm.ToUpperInvariant(),
                noSpaces,
                noSpaces.ToLowerInvariant(),
                noSpaces.ToUpperInvariant()
            }.Distinct().ToList();
        }

        /// <summary>
        /// يحدد أيقونة MaterialDesign ذات الصلة بناءً على اسم القطعة الذكي.
        /// </summary>
        public static string ResolvePartIconKind(string? partName)
        {
            if (string.IsNullOrWhiteSpace(partName)) return "WrenchOutline";

            string name = partName.ToLowerInvariant();

            // Checks run in order on the lowercased name, and the first hit wins. For example,
            // "battery charging" returns BatteryChargingOutline, because battery is tested before
            // the charging rule. Any name matching no rule, like a blank name, gets WrenchOutline.
            if (name.Contains("شاش") || name.Contains("شاشة") || name.Contains("screen"))
                return "CellphoneScreenshot";

            if (name.Contains("بطار") || name.Contains("battery"))
                return "BatteryChargingOutline";

            if (name.Contains("منفذ") || name.Contains("مدخل") || name.Contains("usb") || name.Contains("charging"))
                return "PowerPlugOutline";

            if (name.Contains("فلات") || name.Contains("كونكتور") || name.Contains("connector"))
                return "CableData";

            if (name.Contains("آيسي") || name.Contains("ايسي") || name.Contains("ic") || name.Contains("باور") || name.Contains("واي فاي"))
                return "Chip";

            if (name.Contains("كامير") || name.Contains("عدس") || name.Contains("camera"))
                return "CameraOutline";

            if (name.Contains("سماع") || name.Contains("مكالم") || name.Contains("speaker"))
                return "VolumeHigh";

            if (name.Contains("بصم") || name.Contains("fingerprint"))
                return "Fingerprint";

            if (name.Contains("زر") || name.Contains("تشغيل") || name.Contains("power"))
                return "Power";

            if (name.Contains("شريح") || name.Contains("sim"))
                return "Sim";

            if (name.Contains("هوائ") || name.Contains("antenna"))
                return "Antenna";

            if (name.Contains("اهتزاز") || name.Contains("vibrat"))
                return "Vibrate";

            if (name.Contains("غطاء") || name.Contains("شاصي") || name.Contains("cover"))
                return "ShieldOutline";

            return "WrenchOutline";
        }

        /// <summary>
        /// يحدد أيقونة ذكية لعنوان التصنيف (الماركة/الفئة).
        /// </summary>
        public static string ResolveCategoryIconKind(string? categoryName)
        {
            if (string.IsNullOrWhiteSpace(categoryName)) return "Cellphone";

            string name = categoryName.ToLowerInvariant();

            // The first matching brand wins. Both the Samsung rule and an unmatched name return
            // Cellphone, so they look the same.
            if (name.Contains("آبل") || name.Contains("ابل") || name.Contains("apple") || name.Contains("iphone"))
                return "Apple";

            if (name.Contains("سامسونج") || name.Contains("samsung"))
                return "Cellphone"; // أيقونة هاتف ذكي عامة

            if (name.Contains("شاومي") || name.Contains("xiaomi") || name.Contains("ريدمي") || name.Contains("redmi") || name.Contains("بوكو") || name.Contains("poco"))
                return "CellphoneAndroid";

            if (name.Contains("هواوي") || name.Contains("huawei") || name.Contains("هونر") || name.Contains("honor"))
                return "CellphoneText";

            if (name.Contains("تكنو") || name.Contains("tecno") || name.Contains("انفينكس") || name.Contains("infinix"))
                return "CellphoneBasic";

            return "Cellphone";
        }
    }
}
