/*
 * Runs a fixed-length free trial and guards it against a clock set backwards and against deletion
 * of its saved state. One encrypted record is written to two HKCU registry keys and to a hidden
 * file. On reading, all three are decrypted and merged so that any blocked or expired flag, the
 * earliest start date and the latest seen date win. Evaluate only reports the status and saves
 * nothing until a trial has started or been blocked, while StartOrContinue also records the start
 * date and today's date. The AES key is hashed from a processor id, and a store that fails to
 * decrypt counts as empty.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Dralarix.Core.Licensing;

namespace Dralarix.Services.Licensing;

/// <summary>نطاق الحفظ الثلاثي: مفتاح HKCU الظاهر + مفتاح مخفي + ملف مشفر — حذف أي واحد لا ينفع.</summary>
public class TrialSecurityService : ITrialSecurityService
{
    /// <summary>
    /// The trial length in whole days: elapsed days 0 to 6 count as Active, and elapsed day 7 is
    /// Expired.
    /// </summary>
    public const int TrialDays = 7;
    private const string StaticKey = "REPLACE_WITH_STATIC_KEY";
    private const string RegistryMain = @"Software\Welvalix";
    private const string RegistryHidden = @"Software\Classes\CLSID\{E413D046-6F84-42B9-858F-3F2728479032}";
    private const string ValueName = "Config";
    /// <summary>
    /// A fixed format with the invariant culture keeps stored dates parseable whatever the user's
    /// regional settings are.
    /// </summary>
    private const string DateFormat = "yyyy-MM-dd";

    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Welvalix", "sys_config.bin");

    private readonly IDeviceFingerprintService _fingerprint;
    /// <summary>
    /// The key is cached after it is first derived, so the fingerprint service is queried once per
    /// instance.
    /// </summary>
    private byte[]? _machineKey;

    public TrialSecurityService(IDeviceFingerprintService fingerprint) => _fingerprint = fingerprint;

    public TrialResult Evaluate()
    {
        var state = ReadConsensus();
        // A NotStarted state is never written, so checking the status does not start the clock or
        // create the stores; Judge still saves when it detects a rollback.
        return Judge(ref state, DateTime.Now.Date,
            persist: state.StartDate is not null || state.IsBlocked);
    }

    public TrialResult StartOrContinue()
    {
        var today = DateTime.Now.Date;
        var state = ReadConsensus();
        var result = Judge(ref state, today, persist: true);

        // Judge has already saved these outcomes, so the method returns without setting or
        // extending anything.
        if (result.Status is TrialStatus.Blocked or TrialStatus.Expired)
            return result;

        // StartDate is set only on the first successful call; later calls keep it and move only
        // LastKnownDate forward, which is the date the rollback check compares against.
        state.StartDate ??= today;
        state.LastKnownDate = today;
        Save(state);

        // If the trial started 4 days ago, 7 - 4 = 3 days are left; on the start day itself all 7
        // are left.
        var daysLeft = TrialDays - (int)(today - state.StartDate.Value).TotalDays;
        return new TrialResult(TrialStatus.Active, daysLeft, TrialMessage(daysLeft));
    }

    private TrialResult Judge(ref TrialState state, DateTime today, bool persist)
    {
        // Blocked is permanent, because ReadConsensus keeps the flag whenever any single store has
        // it.
        if (state.IsBlocked)
        {
            if (persist) Save(state);
            return new TrialResult(TrialStatus.Blocked, 0,
                "عذراً، تم حظر الفترة التجريبية بسبب اكتشاف تلاعب في تاريخ النظام. يرجى تسجيل الدخول بحسابك.");
        }

        // كشف تلاعب: إذا كان التاريخ الحالي قبل آخر تاريخ معروف، فهذا يعني تراجع التاريخ (Time Travel)
        if (state.LastKnownDate is { } last && today < last)
        {
            // Any date before the latest recorded one, for example today being one day before
            // LastKnownDate, blocks the trial; this is saved even when persist is false, so the
            // block lasts into the next run.
            state.IsBlocked = true;
            Save(state);
            return new TrialResult(TrialStatus.Blocked, 0, "تم اكتشاف تلاعب في تاريخ الجهاز. تم إيقاف الفترة التجريبية بشكل نهائي.");
        }

        // Without a start date the trial has not begun, unless a store kept an expired flag
        // without a date.
        if (state.StartDate is not { } start)
        {
            return state.IsExpired
                ? new TrialResult(TrialStatus.Expired, 0, ExpiredMessage)
                : new TrialResult(TrialStatus.NotStarted, TrialDays,
                    $"يمكنك تجربة البرنامج مجاناً لمدة {TrialDays} أيام على هذا الجهاز.");
        }

        var elapsed = (today - start).TotalDays;
        // Seven or more days after the start expires the trial, and so does a start date later
        // than today.
        if (elapsed >= TrialDays || elapsed < 0)
        {
            state.IsExpired = true;
            if (persist) Save(state);
            return new TrialResult(TrialStatus.Expired, 0, ExpiredMessage);
        }

        // Both dates are midnight values, so elapsed is a whole number and the cast loses nothing.
        var left = TrialDays - (int)elapsed;
        return new TrialResult(TrialStatus.Active, left, TrialMessage(left));
    }

    private static string ExpiredMessage =>
        $"عذراً، لقد انتهت الفترة التجريبية ({TrialDays} أيام). يرجى تسجيل الدخول بحسابك.";

    /// <summary>
    /// With one day or fewer left, the message says it is the last day instead of showing a count.
    /// </summary>
    private static string TrialMessage(int daysLeft) => daysLeft > 1
        ? $"النسخة التجريبية — متبقٍ {daysLeft} أيام"
        : "النسخة التجريبية — اليوم الأخير";

    // ─── التوافق والتصويت ───

    private TrialState ReadConsensus()
    {
        // Each store is read on its own; a missing, unreadable or undecryptable store gives a
        // default state with no dates and no flags.
        var states = new[]
        {
            Deserialize(ReadRegistry(RegistryMain)),
            Deserialize(ReadRegistry(RegistryHidden)),
            Deserialize(ReadFile()),
        };

        // Merging by worst case means deleting one or two stores does not reset the trial while
        // any copy remains; Min and Max over nullable dates return null when no store has a value.
        return new TrialState
        {
            IsBlocked = states.Any(s => s.IsBlocked),
            IsExpired = states.Any(s => s.IsExpired),
            StartDate = states.Where(s => s.StartDate.HasValue).Select(s => s.StartDate).Min(),
            LastKnownDate = states.Where(s => s.LastKnownDate.HasValue).Select(s => s.LastKnownDate).Max(),
        };
    }

    private void Save(TrialState state)
    {
        var cipher = Encrypt(Serialize(state), MachineKey());
        // If encryption fails, nothing is written and the earlier records stay as they are.
        if (cipher.Length == 0) return;

        WriteRegistry(RegistryMain, cipher);
        WriteRegistry(RegistryHidden, cipher);
        WriteFile(cipher);
    }

    /// <summary>
    /// Writes four fields separated by '|', such as "ACTIVE|yyyy-MM-dd|yyyy-MM-dd|VALID", with
    /// empty date fields when a date is unset; Deserialize reads the fields by position.
    /// </summary>
    private static string Serialize(TrialState state) => string.Join('|',
        state.IsBlocked ? "BLOCKED" : "ACTIVE",
        state.StartDate?.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
        state.LastKnownDate?.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
        state.IsExpired ? "EXPIRED" : "VALID");

    private TrialState Deserialize(string? encrypted)
    {
        var state = default(TrialState);
        if (string.IsNullOrEmpty(encrypted)) return state;

        // A failed decrypt returns an empty string, which splits into a single empty field and
        // leaves every value at its default.
        var plain = Decrypt(encrypted, MachineKey());
        var parts = plain.Split('|');

        if (parts.Length >= 1 && parts[0] == "BLOCKED")
            state.IsBlocked = true;

        // A malformed date is skipped on its own, and the rest of the record is still read.
        if (parts.Length >= 2 && DateTime.TryParseExact(parts[1], DateFormat,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var start))
            state.StartDate = start;

        if (parts.Length >= 3 && DateTime.TryParseExact(parts[2], DateFormat,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var last))
            state.LastKnownDate = last;

        if (parts.Length >= 4 && parts[3] == "EXPIRED") state.IsExpired = true;

        return state;
    }

    private byte[] MachineKey()
    {
        if (_machineKey is { } cached) return cached;

        // An unknown processor id is replaced by one shared fallback, so the key is still the same
        // on every run.
        var fp = _fingerprint.GetProcessorId();
        if (fp == "UNKNOWN") fp = "GENERIC_Fallback";
        var seed = SHA256.HashData(Encoding.UTF8.GetBytes(StaticKey + fp));
        // The 32-byte SHA-256 hash becomes 44 Base64 characters, which are cut to 32, giving a
        // 32-byte key and therefore 256-bit AES.
        return _machineKey = Encoding.UTF8.GetBytes(Convert.ToBase64String(seed)[..32]);
    }

    // ─── التشفير: AES بمفتاح مشتق من بصمة الجهاز ───

    private static string Encrypt(string plain, byte[] key)
    {
        try
        {
            using var aes = Aes.Create();
            aes.Key = key;
            // A new random IV on each save makes the same state encrypt differently every time;
            // the IV is stored as the first 16 bytes of the output.
            aes.GenerateIV();

            using var ms = new MemoryStream();
            ms.Write(aes.IV, 0, aes.IV.Length);
            using (var stream = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
            using (var writer = new StreamWriter(stream))
                writer.Write(plain);

            // The buffer is read only after the writer and crypto stream are disposed, which
            // flushes the final padded block into it.
            return Convert.ToBase64String(ms.ToArray());
        }
        catch (CryptographicException)
        {
            return string.Empty;
        }
    }

    private static string Decrypt(string cipher, byte[] key)
    {
        try
        {
            var all = Convert.FromBase64String(cipher);
            // The data must be longer than the 16-byte IV prefix; anything shorter is treated as
            // empty.
            if (all.Length <= 16) return string.Empty;

            using var aes = Aes.Create();
            aes.Key = key;
            aes.IV = all[..16];

            using var ms = new MemoryStream(all, 16, all.Length - 16);
            using var stream = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read);
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// TrialState is a value type, so Judge takes it by ref so that its flag changes reach the
    /// caller's copy.
    /// </summary>
    private struct TrialState
    {
        public DateTime? StartDate;
        public DateTime? LastKnownDate;
        public bool IsBlocked;
        public bool IsExpired;
    }

    // ─── ساحات الحفظ ───

    private static string? ReadRegistry(string path)
    {
        try
        {
            // The key is opened read-only; a missing key yields null and counts as an empty store.
            using var key = Registry.CurrentUser.OpenSubKey(path);
            return key?.GetValue(ValueName)?.ToString();
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    private static void WriteRegistry(string path, string data)
    {
        try
        {
            // CreateSubKey opens the key or creates it, so saving restores a store that was
            // deleted.
            using var key = Registry.CurrentUser.CreateSubKey(path);
            key.SetValue(ValueName, data);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // نطاق آخر يحمل نفس الحالة — رمية واحدة لا تُسقط الآلية
        }
    }

    private static string? ReadFile()
    {
        try
        {
            return File.Exists(FilePath) ? File.ReadAllText(FilePath) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static void WriteFile(string data)
    {
        try
        {
            var dir = Path.GetDirectoryName(FilePath)!;
            // Only a newly created folder is marked hidden; an existing folder keeps its
            // attributes.
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir).Attributes = FileAttributes.Hidden | FileAttributes.Directory;

            // Hidden is cleared before writing because overwriting a hidden file with
            // File.WriteAllText throws UnauthorizedAccessException; it is set again afterward.
            if (File.Exists(FilePath))
                File.SetAttributes(FilePath, FileAttributes.Normal);

            File.WriteAllText(FilePath, data);
            File.SetAttributes(FilePath, FileAttributes.Hidden);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
