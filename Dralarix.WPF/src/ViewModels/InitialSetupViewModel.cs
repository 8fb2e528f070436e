/*
 * Runs the first-run setup form. The five text fields and IsBusy decide whether the create command
 * is enabled. Creating checks that the passwords match, builds the first admin through
 * DbInitializer on a thread-pool task, signs that admin into the session and raises
 * SetupCompleted. Errors go to ErrorMessage rather than escaping. Exit only raises CloseRequested.
 */
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;
using Dralarix.Data;

namespace Dralarix.WPF.ViewModels;

public partial class InitialSetupViewModel : ObservableObject
{
    private readonly DbInitializer _dbInitializer;
    private readonly IUserSession _session;
    private readonly ILogService _log;

    public InitialSetupViewModel(DbInitializer dbInitializer, IUserSession session, ILogService log)
    {
        _dbInitializer = dbInitializer;
        _session = session;
        _log = log;
    }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    private string _companyName = string.Empty;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    private string _adminName = string.Empty;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    private string _userName = "admin";

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    private string _password = string.Empty;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    private string _confirmPassword = string.Empty;

    [ObservableProperty] private string? _errorMessage;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    private bool _isBusy;

    public event EventHandler? SetupCompleted;
    public event EventHandler? CloseRequested;

    /// <summary>
    /// Password fields are checked only by length, so a password of spaces passes, while the three
    /// name fields need a non-whitespace character; e.g. a CompanyName of " " keeps the command
    /// disabled.
    /// </summary>
    private bool CanCreate() => !IsBusy
        && !string.IsNullOrWhiteSpace(CompanyName)
        && !string.IsNullOrWhiteSpace(AdminName)
        && !string.IsNullOrWhiteSpace(UserName)
        && Password.Length > 0
        && ConfirmPassword.Length > 0;

    [RelayCommand(CanExecute = nameof(CanCreate))]
    private async Task CreateAsync()
    {
        // The mismatch is caught before IsBusy is set, so no database work starts and the form
        // stays editable.
        if (Password != ConfirmPassword)
        {
            ErrorMessage = "كلمتا المرور غير متطابقتين";
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // سنقوم بنقل هذا العمل الثقيل إلى خيط طلب مجاني (threadpool)، ثم نعود للخيط الرئيسي لتحديث واجهة المستخدم.
            var admin = await Task.Run(() => _dbInitializer.CreateFirstAdminAsync(
                CompanyName, AdminName, UserName, Password));

            _session.SignIn(admin);
            // A failed log write is ignored, so setup is not reported as failed once the admin
            // exists and is signed in.
            try { await _log.LogEventAsync("التهيئة الأولية للنظام وإنشاء حساب المدير", null); } catch { }

            // The passwords are cleared only on success; after a failure they stay for the user to
            // correct.
            Password = string.Empty;
            ConfirmPassword = string.Empty;
            SetupCompleted?.Invoke(this, EventArgs.Empty);
        }
        catch (BusinessRuleException ex) { ErrorMessage = ex.Message; }
        catch (Exception ex) { ErrorMessage = $"تعذرت التهيئة: {ex.Message}"; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void Exit() => CloseRequested?.Invoke(this, EventArgs.Empty);
}
