/*
 * Lets the user edit, test and save the SQL Server connection string. The constructor parses the
 * stored string, or a built-in default, into the editable fields, and both TestAsync and Save
 * rebuild a string from those fields through BuildConnectionString. TestAsync opens a connection
 * against master and reports the outcome through ResultMessage and ResultIsError, while Save
 * writes the string through AppConfig. CloseRequested tells the window to close: true after a
 * successful save, false on cancel.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.SqlClient;
using Dralarix.WPF.Infrastructure;

namespace Dralarix.WPF.ViewModels;

/// <summary>
/// نافذة إعدادات اتصال SQL Server.
/// </summary>
public partial class ConnectionSettingsViewModel : ObservableObject
{
    /// <summary>
    /// خوادم مقترحة شائعة تقترن بخانة الخادم لتعبئة سريعة دون كتابة حرفية —
    /// تعبئة إرشادية لا تحدّد ولا تقيّد الخانة.
    /// </summary>
    public IReadOnlyList<string> ServerSuggestions { get; } = ["localhost", @".\SQLEXPRESS", "."];

    public ConnectionSettingsViewModel()
    {
        var builder = new SqlConnectionStringBuilder(
            AppConfig.GetConnectionString()
            ?? @"Server=localhost;Database=DralarixDB;Integrated Security=True;" +
               "TrustServerCertificate=True;MultipleActiveResultSets=True;");

        // The backing fields are set directly, so no change notifications or CanExecute refreshes
        // fire during construction.
        _server = builder.DataSource;
        // An empty catalog falls back to DralarixDB so Test and Save can run at once.
        _database = string.IsNullOrWhiteSpace(builder.InitialCatalog) ? "DralarixDB" : builder.InitialCatalog;
        // A stored string with SQL credentials has IntegratedSecurity false, which makes
        // UseSqlAuth true and keeps its user name and password in the fields.
        _useWindowsAuth = builder.IntegratedSecurity;
        _userName = builder.UserID;
        _password = builder.Password;
    }

    /// <summary>
    /// The bool argument is true only after a successful save and false on cancel.
    /// </summary>
    public event EventHandler<bool>? CloseRequested;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(TestCommand), nameof(SaveCommand))]
    private string _server = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(TestCommand), nameof(SaveCommand))]
    private string _database = "DralarixDB";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UseSqlAuth))]
    private bool _useWindowsAuth = true;

    public bool UseSqlAuth
    {
        get => !UseWindowsAuth;
        set => UseWindowsAuth = !value;
    }

    [ObservableProperty]
    private string _userName = string.Empty;

    [ObservableProperty]
    private string _password = string.Empty;

    [ObservableProperty]
    private string? _resultMessage;

    [ObservableProperty]
    private bool _resultIsError;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(TestCommand), nameof(SaveCommand))]
    private bool _isBusy;

    /// <summary>
    /// <c>true</c> حين يغلب متغير بيئة التطوير الإعداد المحفوظ.
    /// </summary>
    public bool IsOverriddenByEnvironment => AppConfig.IsSetByEnvironment;

    /// <summary>
    /// Both Test and Save are disabled while a test runs or when Server or Database is blank; for
    /// example, a Server of "   " disables both.
    /// </summary>
    private bool CanRun() => !IsBusy
        && !string.IsNullOrWhiteSpace(Server)
        && !string.IsNullOrWhiteSpace(Database);

    /// <summary>يتصل بقاعدة الصيانة <c>master</c> — الإعداد الجديد قد يشير إلى قاعدة غير موجودة.</summary>
    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task TestAsync()
    {
        IsBusy = true;
        ResultMessage = "جارٍ اختبار الاتصال…";
        ResultIsError = false;
        try
        {
            // Copies the edited settings but swaps the catalog for master, so a database that does
            // not exist yet cannot fail the test, and caps the wait at 6 seconds.
            var probe = new SqlConnectionStringBuilder(BuildConnectionString())
            {
                InitialCatalog = "master",
                ConnectTimeout = 6
            };
            await using var connection = new SqlConnection(probe.ConnectionString);
            await connection.OpenAsync();
            ResultMessage = $"نجح الاتصال بالخادم ({connection.ServerVersion})";
        }
        catch (Exception ex)
        {
            ResultIsError = true;
            ResultMessage = $"تعذر الاتصال: {ex.Message}";
        }
        finally
        {
            // Runs on both success and failure, so the commands are always enabled again.
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private void Save()
    {
        // Only the user name is required; an empty password is accepted.
        if (UseSqlAuth && string.IsNullOrWhiteSpace(UserName))
        {
            ResultIsError = true;
            ResultMessage = "أدخل اسم مستخدم SQL Server";
            return;
        }

        try
        {
            AppConfig.SaveConnectionString(BuildConnectionString());
            // Raised only after the save call returns without throwing.
            CloseRequested?.Invoke(this, true);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // ملف الإعدادات قرب البرنامج قد يكون في مجلد محمي بالنظام — لا ينهي الاستثناء التطبيق
            ResultIsError = true;
            ResultMessage = $"تعذر حفظ الإعدادات بجوار البرنامج (شغّله كمسؤول مرة واحدة): {ex.Message}";
        }
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, false);

    private string BuildConnectionString()
    {
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = Server.Trim(),
            InitialCatalog = Database.Trim(),
            MultipleActiveResultSets = true,
            TrustServerCertificate = true,
            IntegratedSecurity = UseWindowsAuth
        };

        // With Windows authentication the user name and password are left out of the string but
        // stay in the fields.
        if (!UseWindowsAuth)
        {
            builder.UserID = UserName.Trim();
            // The password is not trimmed because leading or trailing spaces may be part of it.
            builder.Password = Password;
        }

        return builder.ConnectionString;
    }
}
