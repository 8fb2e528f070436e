/*
 * Drives the login screen. On start it makes sure the database exists and, when there are no users
 * yet, raises SetupRequired so the first-run wizard can take over. Login repeats both checks
 * before authenticating. On success it signs the user into the session, logs the event, clears the
 * password and raises LoginSucceeded. IsBusy, Username and Password feed CanLogin, so the login
 * command is disabled while work runs. Database initialization is remembered in _isDatabaseReady,
 * so once it succeeds it is not run again.
 */
using Dralarix.Core.Interfaces;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dralarix.Core.Models;
using Dralarix.Data;

namespace Dralarix.WPF.ViewModels;

public partial class LoginViewModel : ObservableObject
{
    private readonly IAuthService _auth;
    private readonly IUserSession _session;
    private readonly DbInitializer _dbInitializer;
    private readonly ILogService _log;
    private readonly Infrastructure.IDialogService _dialogs;
    /// <summary>
    /// Becomes true after the first successful initialization and never goes back to false.
    /// </summary>
    private bool _isDatabaseReady;

    public LoginViewModel(IAuthService auth, IUserSession session, DbInitializer dbInitializer,
        ILogService log, Infrastructure.IDialogService dialogs)
    {
        _dialogs = dialogs;
        _log = log;
        _auth = auth;
        _session = session;
        _dbInitializer = dbInitializer;
    }

    public event EventHandler? LoginSucceeded;
    public event EventHandler? SetupRequired;
    public event EventHandler? LoginFailed;
    public event EventHandler? CloseRequested;

    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(LoginCommand))]
    private string _username = string.Empty;

    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(LoginCommand))]
    private string _password = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoginCommand))]
    private bool _isBusy;

    [ObservableProperty] private string? _errorMessage;

    /// <summary>
    /// The username must have a non-whitespace character; the password only needs to be non-empty,
    /// so a password of spaces passes.
    /// </summary>
    private bool CanLogin() => !IsBusy && !string.IsNullOrWhiteSpace(Username) && Password.Length > 0;

    [RelayCommand]
    private async Task InitializeAsync()
    {
        // This method has no try/finally; it relies on EnsureDatabaseAsync and the user check
        // catching their own database errors.
        IsBusy = true;
        if (await EnsureDatabaseAsync())
            await RequestSetupIfNoUsersAsync();
        IsBusy = false;
    }

    // Returns true when the first-run wizard takes over (no users yet).
    private async Task<bool> RequestSetupIfNoUsersAsync()
    {
        try
        {
            // A true result from HasUsersAsync ends the check here; the setup path is reached only
            // when no users are found.
            if (await _dbInitializer.HasUsersAsync()) return false;
        }
        catch
        {
            // A failed check continues to login.
            return false;
        }

        SetupRequired?.Invoke(this, EventArgs.Empty);
        return true;
    }

    [RelayCommand(CanExecute = nameof(CanLogin))]
    private async Task LoginAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // The database comes first, then the user check, so setup takes over before any
            // credentials are checked.
            if (!await EnsureDatabaseAsync()) return;
            if (await RequestSetupIfNoUsersAsync()) return;

            var user = await _auth.LoginAsync(Username, Password);
            if (user == null)
            {
                ErrorMessage = "اسم المستخدم أو كلمة المرور غير صحيحة";
                // LoginFailed is raised for bad credentials and business rule errors. A general
                // exception only sets ErrorMessage.
                LoginFailed?.Invoke(this, EventArgs.Empty);
                return;
            }

            _session.SignIn(user);
            try { await _log.LogEventAsync("تسجيل دخول"); } catch { /* logging must not block login */ }
            // Only the password is cleared after success; the username stays filled in.
            Password = string.Empty;
            LoginSucceeded?.Invoke(this, EventArgs.Empty);
        }
        catch (BusinessRuleException ex)
        {
            ErrorMessage = ex.Message;
            LoginFailed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            ErrorMessage = "تعذر تسجيل الدخول: " + ex.Message;
        }
        finally
        {
            // Always re-enables the command, including after the early returns above.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Exit() => CloseRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void OpenConnectionSettings()
    {
        // The app restarts only when the settings dialog returns true.
        if (_dialogs.ShowConnectionSettings())
            App.Restart();
    }

    // Creates/migrates the database once per app run. A failed attempt is
    // retried on the next call.
    private async Task<bool> EnsureDatabaseAsync()
    {
        if (_isDatabaseReady) return true;
        try
        {
            // Runs the initializer through Task.Run.
            await Task.Run(() => _dbInitializer.InitializeAsync());
            _isDatabaseReady = true;
            // Clears any database error left by an earlier failed attempt.
            ErrorMessage = null;
        }
        catch (Exception ex)
        {
            // _isDatabaseReady stays false, so the next Initialize or Login call tries again.
            ErrorMessage = "تعذر الاتصال بقاعدة البيانات: " + ex.Message;
        }

        return _isDatabaseReady;
    }
}
