using System.Security.Cryptography;
using System.Text;

namespace Dralarix.Services.Licensing;

/// <summary>
/// Protects and transiently reconstitutes the private API secret. The installed secret lives under
/// ProgramData and is encrypted for every local account of the machine; at runtime it is XOR-masked
/// in memory so a process dump does not contain one contiguous secret block. An environment
/// variable or a key file beside the program overrides the installed value.
/// </summary>
internal static class CloudApiSecret
{
    public const string EnvironmentVariable = "DRALARIX_CLOUD_API_KEY";
    public const string FileName = "dralarix_api.key";
    private static readonly string InstalledPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "DralarixV2", "cloud_api.dat");
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Dralarix.CloudApiKey.v1");
    private static readonly object Gate = new();
    /// <summary>
    /// A null _masked means the key has not been loaded yet. An empty array means it was loaded and
    /// nothing was found, and that result is cached until Install runs.
    /// </summary>
    private static byte[]? _masked;
    private static byte[]? _mask;

    public static void Install(string key)
    {
        byte[] plain = Encoding.UTF8.GetBytes(key.Trim());
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(InstalledPath)!);
            // The LocalMachine scope lets every account on this machine decrypt the key, but the
            // key cannot be decrypted on another machine.
            File.WriteAllBytes(InstalledPath, ProtectedData.Protect(plain, Entropy, DataProtectionScope.LocalMachine));
        }
        finally
        {
            Array.Clear(plain);
        }

        lock (Gate)
        {
            _masked = null;
            _mask = null;
        }
    }

    public static bool IsConfigured
    {
        get { EnsureLoaded(); return _masked is { Length: > 0 }; }
    }

    public static T Use<T>(Func<byte[], T> action)
    {
        EnsureLoaded();
        // A missing _masked or _mask must fail closed: IsConfigured already treats an empty secret
        // as not configured, and silently using an empty key here would send a garbage
        // X-Api-Key/signature instead of producing a clean "not configured" failure.
        if (_masked is not { Length: > 0 } || _mask is null)
        {
            throw new InvalidOperationException("مفتاح الاتصال بسيرفر التفعيل غير مثبت على هذا الجهاز");
        }

        byte[] plain = new byte[_masked.Length];
        try
        {
            for (int i = 0; i < plain.Length; i++)
            {
                // Unmasking is a byte-wise XOR with the same mask. For example, 0x41 ^ 0x5A =
                // 0x1B, and 0x1B ^ 0x5A gives 0x41 again.
                plain[i] = (byte)(_masked[i] ^ _mask[i]);
            }

            return action(plain);
        }
        finally
        {
            Array.Clear(plain);
        }
    }

    private static byte[] ReadInstalled()
    {
        try
        {
            return File.Exists(InstalledPath)
                ? ProtectedData.Unprotect(File.ReadAllBytes(InstalledPath), Entropy, DataProtectionScope.LocalMachine)
                : [];
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    private static void EnsureLoaded()
    {
        // This is a double-checked load. The unlocked check is the fast path, and the check
        // repeated under the lock stops two threads from both loading the key.
        if (_masked is not null)
        {
            return;
        }

        lock (Gate)
        {
            if (_masked is not null)
            {
                return;
            }

            // The environment variable wins, then the key file beside the program.
            string? key = Environment.GetEnvironmentVariable(EnvironmentVariable);
            // A variable holding only whitespace is ignored, so the key file is tried next.
            if (string.IsNullOrWhiteSpace(key))
            {
                string path = Path.Combine(AppContext.BaseDirectory, FileName);
                try
                {
                    key = File.Exists(path) ? File.ReadAllText(path) : null;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    key = null;
                }
            }

            // Otherwise use the encrypted installed secret.
            byte[] plain = string.IsNullOrWhiteSpace(key) ? ReadInstalled() : Encoding.UTF8.GetBytes(key.Trim());
            try
            {
                // A new random mask is drawn on every load, and it is exactly as long as the
                // secret.
                _mask = RandomNumberGenerator.GetBytes(plain.Length);
                var masked = new byte[plain.Length];
                for (int i = 0; i < plain.Length; i++)
                {
                    masked[i] = (byte)(plain[i] ^ _mask[i]);
                }

                // _masked is assigned last, after _mask, because the unlocked check tests only
                // _masked. Readers must not see it set before the mask exists.
                _masked = masked;
            }
            finally
            {
                Array.Clear(plain);
            }
        }
    }
}
