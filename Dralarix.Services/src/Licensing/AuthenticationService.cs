using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dralarix.Core.Licensing;

namespace Dralarix.Services.Licensing;

/// <summary>
/// Online login against the licensing server: a valid answer yields a session with the user id,
/// role and subscription window; every request carries the X-Api-Key secret and an HMAC-SHA256
/// signature of the body. The session is stored encrypted (DPAPI CurrentUser) in
/// %APPDATA%\DralarixV2\cloud_session.dat and re-checked on startup via VerifyOnStartupAsync.
/// </summary>
public class AuthenticationService : IAuthenticationService
{
    private const string ApiUrl = "https://licensing.example/api/login.php";

    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Load and Save must use the same entropy. Changing it makes any existing session file fail to
    /// decrypt, and Load then returns null, as if no session had ever been saved.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Dralarix.CloudSession.v1");
    /// <summary>
    /// One shared client for the process. The timeout covers the whole exchange, and when it
    /// expires the call surfaces as a TaskCanceledException, which CallServerAsync reports as a
    /// network failure.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = RequestTimeout };

    private static readonly string SessionPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "DralarixV2", "cloud_session.dat");

    private readonly IDeviceFingerprintService _fingerprint;

    private sealed record StoredSession(CloudSession Session, string? Password);

    public AuthenticationService(IDeviceFingerprintService fingerprint)
    {
        _fingerprint = fingerprint;
        // This can be a session whose IsLoggedIn is false, because Logout and a server rejection
        // keep the file and only clear the flag.
        CurrentSession = Load()?.Session;
    }

    public CloudSession? CurrentSession { get; private set; }

    public bool IsServerKeyConfigured => CloudApiSecret.IsConfigured;

    /// <summary>
    /// Validates the server API key, then installs it. A malformed key fails before the
    /// previously configured key is replaced.
    /// </summary>
    public void InstallServerKey(string key)
    {
        string trimmed = key?.Trim() ?? string.Empty;
        // A null key becomes empty and is rejected here. A valid key has at least 16 characters
        // after trimming and no whitespace inside it.
        if (trimmed.Length < 16 || trimmed.Any(char.IsWhiteSpace))
        {
            throw new ArgumentException("مفتاح الاتصال غير صالح");
        }

        // Install also drops the cached masked key so the next use reloads it. The environment
        // variable or the key file beside the program still takes precedence over the installed
        // key.
        CloudApiSecret.Install(trimmed);
    }

    /// <summary>
    /// Online login against the licensing server. A server rejection denies access; a network
    /// failure (timeout/connection) falls back to Offline Mode using the session saved from a
    /// previous successful login. The password is kept in the encrypted session for that fallback
    /// and for the startup re-check.
    /// </summary>
    public async Task<CloudLoginResult> LoginAsync(string email, string password, bool rememberMe,
        CancellationToken cancellationToken = default)
    {
        email = email?.Trim() ?? string.Empty;
        // Only the email is trimmed. The password is sent and compared exactly as typed.
        if (email.Length == 0 || string.IsNullOrEmpty(password))
        {
            return new CloudLoginResult(false, "missing", "أدخل البريد الإلكتروني وكلمة المرور", null, false);
        }

        CloudLoginResult result = await CallServerAsync(email, password, cancellationToken);

        // Network issue: fall back to Offline Mode against the saved session.
        if (result.IsNetworkFailure)
        {
            // Only network failures go to the offline path. Any server answer, including a
            // rejection, is returned as it is.
            return OfflineLogin(email, password, result);
        }

        if (!result.Success)
        {
            return result;
        }

        CloudSession session = result.Session!;
        session.RememberMe = rememberMe;
        session.LastVerifiedAt = DateTime.Now;
        CurrentSession = session;
        // The password is saved whether or not remember-me is set. RememberMe only decides whether
        // Logout or a rejection keeps the password and whether the login screen pre-fills it.
        Save(new StoredSession(session, password));
        return result;
    }

    /// <summary>
    /// Network-unreachable login fallback: requires a previously saved, logged-in session for the
    /// same email whose saved password matches the entered one. A wrong password, or a first-ever
    /// login with no network, is denied.
    /// </summary>
    private CloudLoginResult OfflineLogin(string email, string password, CloudLoginResult networkFailure)
    {
        StoredSession? stored = Load();
        CloudSession? cached = stored?.Session;
        // If cached is not null, then stored is not null either, which makes the later
        // dereferences valid.
        if (cached is null || !cached.IsLoggedIn || string.IsNullOrEmpty(stored!.Password))
        {
            return networkFailure with { Message = "يرجى الاتصال بالإنترنت لتسجيل الدخول لأول مرة" };
        }

        // Email matching ignores case. FixedTimeEquals returns false when the byte lengths differ,
        // so passwords of different lengths never match.
        bool sameAccount = string.Equals(cached.Email, email, StringComparison.OrdinalIgnoreCase)
                           && CryptographicOperations.FixedTimeEquals(
                               Encoding.UTF8.GetBytes(stored.Password!), Encoding.UTF8.GetBytes(password));
        if (!sameAccount)
        {
            return networkFailure with { Message = "لا يوجد اتصال بالإنترنت، والبيانات لا تطابق الحساب المحفوظ على هذا الجهاز" };
        }

        if (!IsSubscriptionCurrent(cached))
        {
            return networkFailure with { Message = "انتهى تاريخ الاشتراك المسجل. اتصل بالإنترنت لتجديد التحقق." };
        }

        CurrentSession = cached;
        return new CloudLoginResult(true, null, "تعمل في وضع عدم الاتصال (Offline Mode)", cached, true);
    }

    private static bool IsSubscriptionCurrent(CloudSession session)
        => session.SubscriptionEnd is not { } end || end.Date >= DateTime.Today;

    /// <summary>
    /// Re-checks the saved session on startup. When the server answers, the cached subscription is
    /// replaced with the freshly returned values; when it is unreachable, the cached session is used
    /// until its own subscription window passes.
    /// </summary>
    public async Task<LicenseStatus> VerifyOnStartupAsync(CancellationToken cancellationToken = default)
    {
        StoredSession? stored = Load();
        CloudSession? session = stored?.Session;
        if (session is null || !session.IsLoggedIn)
        {
            return new LicenseStatus(LicenseMode.Expired, false, string.Empty, null);
        }

        // Refresh from the server with the saved password so changes made elsewhere are picked up.
        if (!string.IsNullOrEmpty(stored!.Password) && CloudApiSecret.IsConfigured)
        {
            CloudLoginResult fresh = await CallServerAsync(session.Email, stored.Password, cancellationToken);
            if (fresh.Success)
            {
                CloudSession refreshed = fresh.Session!;
                refreshed.RememberMe = session.RememberMe;
                refreshed.LastVerifiedAt = DateTime.Now;
                CurrentSession = refreshed;
                Save(stored with { Session = refreshed });
                return Valid(refreshed);
            }

            // Server rejection: drop the active session and send the user back to the login screen.
            if (!fresh.IsNetworkFailure)
            {
                // After a rejection the session stays on disk with IsLoggedIn false. It keeps the
                // password only if remember-me was set.
                session.IsLoggedIn = false;
                CurrentSession = session;
                Save(stored with { Session = session, Password = session.RememberMe ? stored.Password : null });
                return new LicenseStatus(LicenseMode.Expired, false, string.Empty, fresh.Message);
            }
        }

        // Offline Mode: honor the cached session while its own subscription is still current.
        if (!IsSubscriptionCurrent(session))
        {
            return new LicenseStatus(LicenseMode.Expired, false, string.Empty,
                "انتهى تاريخ الاشتراك المسجل. اتصل بالإنترنت وسجّل الدخول لتجديد التحقق.");
        }

        CurrentSession = session;
        LicenseStatus valid = Valid(session);
        // The offline banner is appended to the normal Online status. IsOffline is the only field
        // that marks the difference.
        return valid with { Banner = valid.Banner + " • تعمل في وضع عدم الاتصال (Offline Mode)", IsOffline = true };
    }

    /// <summary>
    /// Login-screen memory: the email always (when available), with the password filled only while
    /// the saved session still has remember-me enabled.
    /// </summary>
    public (string Email, string Password) GetRememberedCredentials()
    {
        StoredSession? stored = Load();
        CloudSession? session = stored?.Session;
        if (session is null)
        {
            return (string.Empty, string.Empty);
        }

        // The email is returned even after logout, because the session file is never deleted.
        return session.RememberMe
            ? (session.Email, stored!.Password ?? string.Empty)
            : (session.Email, string.Empty);
    }

    public void Logout()
    {
        StoredSession? stored = Load();
        CloudSession? session = stored?.Session;
        if (session is not null)
        {
            session.IsLoggedIn = false;
            // Logout rewrites the file instead of deleting it, so the email and the remember-me
            // flag survive for the login screen.
            Save(new StoredSession(session, session.RememberMe ? stored!.Password : null));
        }

        CurrentSession = null;
    }

    private static LicenseStatus Valid(CloudSession session)
    {
        // A DaysRemaining of 0 or less drops the day count and leaves only the date. For example,
        // 12 gives " (12 يوم)".
        string detail = session.SubscriptionEnd is { } end
            ? $"الاشتراك النشط — حتى {end:yyyy/MM/dd}"
              + (session.DaysRemaining > 0 ? $" ({session.DaysRemaining} يوم)" : string.Empty)
            : "الاشتراك النشط";
        return new LicenseStatus(LicenseMode.Subscription, true, detail, null);
    }

    /// <summary>
    /// Sends the signed login request; the client timeout covers sending and reading the response,
    /// so a stalled server fails fast instead of hanging.
    /// </summary>
    private async Task<CloudLoginResult> CallServerAsync(string email, string password, CancellationToken cancellationToken)
    {
        if (!CloudApiSecret.IsConfigured)
        {
            return new CloudLoginResult(false, "not_configured",
                "ملف مفتاح الاتصال بسيرفر التفعيل (dralarix_api.key) غير موجود أو فارغ بجوار البرنامج. تواصل مع الدعم.",
                null, false);
        }

        JsonObject payload = new()
        {
            ["email"] = email,
            ["password"] = password,
            ["deviceId"] = _fingerprint.GetDeviceId()
        };
        // Relaxed escaping writes non-ASCII characters as-is. The signature is computed over these
        // exact UTF-8 bytes, so the body sent must be this same string in the same encoding.
        string body = payload.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, ApiUrl)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json")
            };
            // Use requires a return value, so 0 is a placeholder. Use throws if the key is
            // missing, and the IsConfigured check above keeps that path from being reached.
            CloudApiSecret.Use(key =>
            {
                request.Headers.Add("X-Api-Key", Encoding.UTF8.GetString(key));
                using var hmac = new HMACSHA256(key);
                // The signature is sent as lowercase hex, 64 characters for the 32-byte
                // HMAC-SHA256 result.
                request.Headers.Add("X-Api-Signature", Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(body))).ToLowerInvariant());
                return 0;
            });

            using HttpResponseMessage response = await Http.SendAsync(request, cancellationToken);
            // The HTTP status is not checked. Error replies are read through the JSON "success"
            // and "error" fields like any other reply.
            string content = await response.Content.ReadAsStringAsync(cancellationToken);
            return Parse(email, content);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return new CloudLoginResult(false, "network", "تعذر الاتصال بسيرفر التفعيل. تحقق من اتصال الإنترنت ثم أعد المحاولة.", null, false);
        }
    }

    private static CloudLoginResult Parse(string email, string content)
    {
        JsonNode? document;
        try
        {
            document = JsonNode.Parse(content);
        }
        catch (JsonException)
        {
            return new CloudLoginResult(false, "unknown", "رد غير متوقع من سيرفر التفعيل", null, false);
        }

        if (document is null || document["success"]?.GetValue<bool>() is not true)
        {
            string code = document?["error"]?.ToString() ?? "unknown";
            return new CloudLoginResult(false, code, ErrorMessage(code), null, false);
        }

        var session = new CloudSession
        {
            Email = email,
            UserId = document["userId"]?.ToString() ?? string.Empty,
            Role = document["role"]?.ToString() ?? string.Empty,
            SubscriptionEnd = DateTime.TryParse(document["subscription_end"]?.ToString(), out DateTime end) ? end : (DateTime?)null,
            DaysRemaining = int.TryParse(document["days_remaining"]?.ToString(), out int days) ? days : 0,
            IsLoggedIn = true
        };
        return new CloudLoginResult(true, null, "تم تسجيل الدخول بنجاح", session, false);
    }

    private static string ErrorMessage(string code) => code switch
    {
        "invalid_credentials" => "البريد الإلكتروني أو كلمة المرور غير صحيحة",
        "account_disabled" => "الحساب معطل، يرجى التواصل مع الدعم",
        "subscription_expired" => "انتهت صلاحية الاشتراك",
        "device_limit" => "تم تجاوز الحد الأقصى للأجهزة المسموح بها",
        "invalid_signature" => "خطأ في التوقيع الرقمي",
        _ => "حدث خطأ غير معروف"
    };

    private static StoredSession? Load()
    {
        try
        {
            if (!File.Exists(SessionPath))
            {
                return null;
            }
            byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(SessionPath), Entropy, DataProtectionScope.CurrentUser);
            try
            {
                // A file containing JSON null deserializes to null, which callers treat the same
                // as having no session.
                return JsonSerializer.Deserialize<StoredSession>(plain);
            }
            finally
            {
                // The decrypted plaintext contains the password, so it is wiped whether or not
                // deserialization succeeds.
                Array.Clear(plain);
            }
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static void Save(StoredSession stored)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SessionPath)!);
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(stored);
        try
        {
            // The DPAPI CurrentUser scope means only this Windows account can read the file back.
            File.WriteAllBytes(SessionPath, ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser));
        }
        finally
        {
            Array.Clear(bytes);
        }
    }
}
