/*
 * Turns free-text warranty wording into a day count, or null when it says none or cannot be read.
 * The text is trimmed and normalized by mapping Arabic-Indic and Persian digits to ASCII and hamza
 * or madda alef forms to plain alef. The first run of digits then becomes the multiplier, and a
 * unit word chooses 365, 30, 7 or 1 days; e.g. "6 أشهر" becomes "6 اشهر", which gives 180.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Dralarix.Core.Models;

/// <summary>Parses the free-text part warranty ("سنة", "6 أشهر", "بدون") into days.</summary>
public static class WarrantyPeriod
{
    private static readonly Regex NumberPattern = new(@"\d+", RegexOptions.Compiled);

    public static int? ToDays(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var normalized = Normalize(text);
        // Phrases meaning "none" return null before any number is read.
        if (normalized.Contains("بدون") || normalized.Contains("لا يوجد")) return null;

        var number = NumberPattern.Match(normalized);
        // With no digits the count defaults to 1, so a bare unit word such as "سنة" gives 365.
        var n = number.Success ? int.Parse(number.Value, System.Globalization.CultureInfo.InvariantCulture) : 1;
        // A dual ending without digits means two units, e.g. "شهرين" gives 60.
        if (!number.Success && (normalized.Contains("ين") || normalized.Contains("تين"))) n = 2; // "سنتين" / "شهرين"

        // Units are tested in this order, so a year word wins over a month word if both appear.
        if (normalized.Contains("سن") || normalized.Contains("عام")) return n * 365;
        if (normalized.Contains("شهر") || normalized.Contains("اشهر")) return n * 30;
        if (normalized.Contains("اسبوع") || normalized.Contains("اسابيع")) return n * 7;
        if (normalized.Contains("يوم") || normalized.Contains("ايام")) return n;
        return number.Success ? n : null;   // a bare number is read as days
    }

    private static string Normalize(string text) =>
        new(text.Trim().Select(c => c switch
        {
            >= '\u0660' and <= '\u0669' => (char)('0' + (c - '\u0660')),
            >= '\u06F0' and <= '\u06F9' => (char)('0' + (c - '\u06F0')),
            'آ' or 'أ' or 'إ' => 'ا',
            _ => c,
        }).ToArray());
}
