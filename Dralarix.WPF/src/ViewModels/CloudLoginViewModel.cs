/*
 * Drives a sign-in dialog whose properties the view binds to. Initialize fills them from
 * remembered credentials, the server-key state and the trial evaluation, so it must run before the
 * window is shown. The login and trial commands set IsBusy while they run, which disables both
 * through their CanExecute checks. On success they set Result and IsSuccess, wait briefly, then
 * raise CloseRequested with true, while Exit raises it with false. The server-key commands let the
 * user install a key when the auth service reports that none is configured.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dralarix.Core.Licensing;

namespace Dralarix.WPF.ViewModels
{
    /// <summary>
    /// Cloud login dialog. Users enter email plus password, or start a trial
    /// on this device. A successful sign-in or trial start sets
    /// <see cref="Result"/> and closes this dialog.
    /// </summary>
    public partial class CloudLoginViewModel : ObservableObject
    {
        private readonly IAuthenticationService _auth;
        private readonly ITrialSecurityService _trial;

        /// <summary>
        /// Changes to Email and Password re-query LoginCommand, so the button turns on once both
        /// are filled in.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(LoginCommand))]
        private string _email = string.Empty;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(LoginCommand))]
        private string _password = string.Empty;

        [ObservableProperty]
        private bool _rememberMe = true;

        [ObservableProperty]
        private bool _showPassword = false;

        /// <summary>
        /// IsBusy notifies both commands, so neither can start while the other is still awaiting.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(LoginCommand), nameof(StartTrialCommand))]
        private bool _isBusy;

        [ObservableProperty]
        private bool _isSuccess;

        [ObservableProperty]
        private string? _errorMessage;

        [ObservableProperty]
        private string _trialInfo = string.Empty;

        [ObservableProperty]
        private bool _canTrial = true;

        /// <summary>
        /// ShowTrialOption and Subtitle are computed from this flag, so a change to it must notify
        /// both.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowTrialOption), nameof(Subtitle))]
        private bool _isUpgradeMode;

        /// <summary>True while no server key is configured.</summary>
        [ObservableProperty]
        private bool _isServerKeyMissing;

        [ObservableProperty]
        private bool _isEditingKey;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(SaveServerKeyCommand))]
        private string _serverKeyInput = string.Empty;

        /// <summary>Set after a successful sign-in or trial start.</summary>
        public LicenseStatus? Result { get; private set; }

        /// <summary>Asks the view to close the window; bool = success.</summary>
        public event EventHandler<bool>? CloseRequested;

        /// <summary>
        /// The 7-day figure is hardcoded here and again in Initialize's NotStarted text, so the two
        /// must be kept in step.
        /// </summary>
        public string TrialButtonText => $"تجربة التطبيق ({7} أيام)";

        public bool ShowTrialOption => !IsUpgradeMode;

        public string Subtitle => IsUpgradeMode
            ? "ادخل بحسابك المدفوع لترقية النسخة التجريبية فوراً"
            : "ادخل بحساب صيانجي لتفعيل البرنامج";

        public CloudLoginViewModel(IAuthenticationService auth, ITrialSecurityService trial)
        {
            _auth = auth;
            _trial = trial;
        }

        /// <summary>Call before showing the window.</summary>
        /// <param name="reason">Optional reason shown at the top of the screen</param>
        /// <param name="upgradeMode">Only account activation is offered while a trial is running.</param>
        public void Initialize(string? reason, bool upgradeMode = false)
        {
            IsUpgradeMode = upgradeMode;
            IsServerKeyMissing = !_auth.IsServerKeyConfigured;
            var (email, password) = _auth.GetRememberedCredentials();
            Email = email;
            Password = password;
            // Nothing remembered gives true, and an email with its password gives true. An email
            // without a password gives false, so the saved choice not to remember is restored.
            RememberMe = password.Length > 0 || email.Length == 0;
            ErrorMessage = reason;

            var trial = _trial.Evaluate();
            // Only NotStarted and Active allow a trial. Any other status turns it off and leaves
            // the service's message in TrialInfo.
            CanTrial = trial.Status is TrialStatus.NotStarted or TrialStatus.Active;
            // The Active and default arms both return trial.Message, so only NotStarted gets the
            // fixed text.
            TrialInfo = trial.Status switch
            {
                TrialStatus.NotStarted => $"جرّب البرنامج مجاناً لمدة {7} أيام على هذا الجهاز",
                TrialStatus.Active => trial.Message,
                _ => trial.Message
            };
        }

        /// <summary>
        /// Email must contain a non-whitespace character, but Password only needs to be non-empty,
        /// so a password made of spaces is accepted.
        /// </summary>
        private bool CanLogin() => !IsBusy
            && !string.IsNullOrWhiteSpace(Email)
            && !string.IsNullOrEmpty(Password);

        [RelayCommand(CanExecute = nameof(CanLogin))]
        private async Task LoginAsync()
        {
            IsBusy = true;
            ErrorMessage = null;
            try
            {
                var result = await _auth.LoginAsync(Email, Password, RememberMe);
                if (!result.Success)
                {
                    ErrorMessage = result.Message;
                    // Each failure sets this flag again from the error code, so a failure with any
                    // other code hides the key prompt.
                    IsServerKeyMissing = result.ErrorCode == "not_configured";
                    return;
                }

                // When the session or its SubscriptionEnd is null, the message carries no date.
                var message = result.Session?.SubscriptionEnd is { } end
                    ? $"الاشتراك النشط — حتى {end:yyyy/MM/dd}"
                    : "الاشتراك النشط";
                // The offline branch appends an offline note and sets IsOffline. Both branches
                // pass null as the fourth argument.
                Result = result.IsOffline
                    ? new LicenseStatus(LicenseMode.Subscription, true, message + " • تعمل في وضع عدم الاتصال (Offline Mode)", null, IsOffline: true)
                    : new LicenseStatus(LicenseMode.Subscription, true, message, null);
                IsSuccess = true;
                // The pause lets the success state be seen before the window closes. IsBusy stays
                // true until the finally block, so both commands stay disabled during it.
                await Task.Delay(700);
                CloseRequested?.Invoke(this, true);
            }
            finally
            {
                // The finally block clears IsBusy even when the service throws. Such exceptions
                // are not caught here and leave the command.
                IsBusy = false;
            }
        }

        private bool CanStartTrial() => !IsBusy;

        [RelayCommand(CanExecute = nameof(CanStartTrial))]
        private async Task StartTrialAsync()
        {
            IsBusy = true;
            ErrorMessage = null;
            try
            {
                // The clock check relies on whatever the service can detect locally.
                var result = _trial.StartOrContinue();
                // NotStarted and any unlisted status match no case, so the dialog stays open
                // without an error message.
                switch (result.Status)
                {
                    // A fresh start and a running trial both return Active; the existing expiry is
                    // kept.
                    case TrialStatus.Active:
                        // The trial passes result.Message as the fourth argument, whereas login
                        // passes null there.
                        Result = new LicenseStatus(LicenseMode.Trial, true, "وضع تجريبي", result.Message);
                        IsSuccess = true;
                        await Task.Delay(500);
                        CloseRequested?.Invoke(this, true);
                        break;
                    case TrialStatus.Expired:
                        ErrorMessage = "انتهت فترة التجربة على هذا الجهاز — يرجى الاشتراك";
                        break;
                    case TrialStatus.Blocked:
                        ErrorMessage = result.Message;
                        break;
                }
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        private void EditServerKey() => IsEditingKey = true;

        /// <summary>
        /// Save is enabled only for non-whitespace input. ServerKeyInput notifies this command when
        /// it changes.
        /// </summary>
        private bool CanSaveServerKey() => !string.IsNullOrWhiteSpace(ServerKeyInput);

        [RelayCommand(CanExecute = nameof(CanSaveServerKey))]
        private void SaveServerKey()
        {
            try
            {
                _auth.InstallServerKey(ServerKeyInput);
                ServerKeyInput = string.Empty;
                IsEditingKey = false;
                // The configured flag is read again rather than assumed after the install, and an
                // error is shown if it is still missing.
                IsServerKeyMissing = !_auth.IsServerKeyConfigured;
                ErrorMessage = IsServerKeyMissing ? "تعذر تثبيت المفتاح" : null;
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
            {
                // Only these four exception types are caught. ServerKeyInput and IsEditingKey are
                // left as they were, so the user can correct the key and retry.
                ErrorMessage = "تعذر تثبيت مفتاح الاتصال: " + ex.Message;
            }
        }

        /// <summary>
        /// Closes with false and leaves Result as it is, which is null unless a sign-in or trial
        /// start has already set it.
        /// </summary>
        [RelayCommand]
        private void Exit() => CloseRequested?.Invoke(this, false);
    }
}
