namespace Dralarix.Core.Licensing;

/// <summary>
/// نظام تسجيل الدخول السحابي والتحقق من الرخصة.
/// </summary>
public interface IAuthenticationService
{
    /// <summary>
    /// Null when no cloud session exists.
    /// </summary>
    CloudSession? CurrentSession { get; }

    /// <summary>تسجيل دخول بالبريد وكلمة المرور.</summary>
    Task<CloudLoginResult> LoginAsync(string email, string password, bool rememberMe, CancellationToken cancellationToken = default);

    /// <summary>فحص الجلسة المحفوظة عند بدء التشغيل.</summary>
    Task<LicenseStatus> VerifyOnStartupAsync(CancellationToken cancellationToken = default);

    /// <summary>قيم نموذج تسجيل الدخول المحفوظة (عند تفعيل "تذكرني").</summary>
    (string Email, string Password) GetRememberedCredentials();

    /// <summary>
    /// Ends the current cloud session.
    /// </summary>
    void Logout();

    /// <summary>
    /// Shows whether InstallServerKey has provided a key.
    /// </summary>
    bool IsServerKeyConfigured { get; }

    /// <summary>
    /// Installs the server key used by this service.
    /// </summary>
    void InstallServerKey(string key);
}
