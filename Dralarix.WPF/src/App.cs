/*
 * Starts the desktop application and moves the user through initial setup or login into the main
 * window. It builds the dependency-injection container, checks the license, and then picks which
 * window to show first. Windows change when their view models raise events (SetupCompleted,
 * LoginSucceeded, SetupRequired, LogoutRequested). Each handler opens the next window before it
 * closes the current one. State shared across the run is the container in _services, the update
 * monitor, the static license status and the named mutex. Static helpers expose this state to
 * other code. Background workers start once the main window is shown and stop on logout, and their
 * alerts are posted to the UI dispatcher as popups.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Dralarix.Core.Licensing;
using Dralarix.Core.Interfaces;
using Dralarix.Data;
using Dralarix.Services;
using Dralarix.Services.Background;
using Dralarix.Services.Tracking;
using Dralarix.Web;
using Dralarix.WPF.Infrastructure;
using Dralarix.WPF.ViewModels;
using Dralarix.WPF.Views;

namespace Dralarix.WPF;

/// <summary>
/// Composition root: wires the data layer, business services and the WPF windows.
/// All presentation logic lives in the ViewModels; no behaviour is duplicated here.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Built in OnStartup and cleared in OnExit, so every `_services!` below assumes startup has
    /// already run and the application is not exiting.
    /// </summary>
    private ServiceProvider? _services;
    /// <summary>
    /// Created in ShowMain; the previous instance is stopped before a new one replaces it, so only
    /// one monitor runs after a logout and login.
    /// </summary>
    private UpdateMonitor? _updateMonitor;

    public const string RunningMutexName = "DralarixAppMutex";
    /// <summary>
    /// Created in OnStartup and kept for the whole process lifetime; TerminateForUpdate disposes it
    /// before forcing the process to exit.
    /// </summary>
    private static Mutex? _runningMutex;

    /// <summary>
    /// Lets the firewall check run at most once per run, even though ShowMain runs again after each
    /// login.
    /// </summary>
    private bool _firewallChecked;

    /// <summary>
    /// Launches a new copy of the current executable, then shuts this one down; if the process path
    /// is unknown, it only shuts down.
    /// </summary>
    public static void Restart()
    {
        var exe = Environment.ProcessPath;
        if (exe != null)
        {
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
        }
        Current.Shutdown();
    }

    /// <summary>Root service provider for DI-resolved dialogs and services.</summary>
    public static IServiceProvider? Services => (Current as App)?._services;

    /// <summary>
    /// The static constructor runs before any App instance or window exists, so both settings
    /// affect every window. Overriding the Language default on FrameworkElement makes en-GB the
    /// culture that bindings use to format dates.
    /// </summary>
    static App()
    {
        // Software rendering for the whole process.
        RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;

        // Force Western (Gregorian) day/month/year on every date picker and field display.
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(
                XmlLanguage.GetLanguage("en-GB")));
    }

    /// <summary>Builds the DI container.</summary>
    public static ServiceProvider ConfigureServices(string connectionString)
    {
        var services = new ServiceCollection();

        services.AddDralarixData(connectionString);
        services.AddDralarixServices();

        // Local infrastructure services (wrap presentation concerns behind interfaces).
        services.AddSingleton<ISnackbarService, SnackbarService>();
        // Registered as its concrete type and as a singleton, so the startup code,
        // EnsureFirewallAsync and OnExit all work on the same server instance.
        services.AddSingleton<LanWebServer>();
        services.AddSingleton<IThemeService, ThemeService>();

        // ViewModels (transient so each dialog / page gets a fresh instance).
        services.AddTransient<LoginViewModel>();
        services.AddTransient<InitialSetupViewModel>();
        services.AddTransient<CloudLoginViewModel>();
        services.AddTransient<MainViewModel>();
        services.AddTransient<DashboardViewModel>();
        services.AddTransient<NewOrderViewModel>();
        services.AddTransient<DevicesListViewModel>();
        services.AddTransient<CompatibilityViewModel>();
        services.AddTransient<UpdateStatusViewModel>();
        services.AddTransient<ImageGalleryViewModel>();
        services.AddTransient<DeviceModelsManagerViewModel>();
        services.AddTransient<ReceiveOrderViewModel>();
        services.AddTransient<SupplierStatementViewModel>();
        services.AddTransient<InventoryViewModel>();
        services.AddTransient<SuppliersViewModel>();
        services.AddTransient<FinancialReportsViewModel>();
        services.AddTransient<ShiftClosingViewModel>();
        services.AddTransient<TechnicianAccountsViewModel>();
        services.AddTransient<TechnicianPaymentViewModel>();
        services.AddTransient<UsersViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<KanbanBoardViewModel>();
        services.AddTransient<PurchaseOrdersViewModel>();
        services.AddTransient<AuditLogViewModel>();
        services.AddTransient<WhatsAppSettingsViewModel>();
        // Unlike the transient view models around them, these three services are shared
        // singletons.
        services.AddSingleton<IImageProcessor, ImageProcessor>();
        services.AddSingleton<INotificationService, ToastNotificationService>();
        services.AddSingleton<IDialogService, DialogService>();

        // Views / windows.
        services.AddTransient<LoginWindow>();
        services.AddTransient<InitialSetupView>();
        services.AddTransient<MainWindow>();

        return services.BuildServiceProvider();
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Repeats the render mode already set in the static constructor.
        RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;

        _runningMutex = new Mutex(false, RunningMutexName);

        // Attached before the container is built, so unhandled exceptions on the UI thread from
        // the later startup steps are shown in a message box instead of ending the process.
        DispatcherUnhandledException += OnUnhandledException;
        _services = ConfigureServices(AppConfig.GetConnectionString());
        _services.GetRequiredService<IThemeService>().SetDark(false);
        // Wired once, before any window opens, so alerts keep showing across logout and login.
        SubscribeToBackgroundAlerts(_services);

        // If the license check fails, the application shuts down before any window is shown.
        if (!await EnsureLicenseAsync())
        {
            Shutdown();
            return;
        }

        // Database initialization runs here, before the first window; a database error yields
        // false, so the login screen is shown.
        var setupRequired = await NeedsInitialSetupAsync();

        // Serve the network website in the background (not awaited).
        _ = StartWebServerIfEnabledAsync();

        if (setupRequired)
        {
            ShowInitialSetup();
        }
        else
        {
            ShowLogin();
        }
    }

    /// <summary>"Check now" from Settings; no-op when no monitor is running.</summary>
    public static Task CheckForUpdatesAsync(bool manual)
        => (Current as App)?._updateMonitor?.CheckAsync(manual) ?? Task.CompletedTask;

    /// <summary>
    /// Stops the monitor, releases the mutex and requests shutdown. Environment.Exit in the finally
    /// block ends the process with code 0 even if any of these steps throws.
    /// </summary>
    public static void TerminateForUpdate()
    {
        try
        {
            (Current as App)?._updateMonitor?.Stop();
            _runningMutex?.Dispose();
            _runningMutex = null;
            Current?.Shutdown();
        }
        catch (Exception)
        {
            // Best effort
        }
        finally
        {
            Environment.Exit(0);
        }
    }

    /// <summary>Current subscription state.</summary>
    public static LicenseStatus? License { get; private set; }

    /// <summary>Raised when License changes.</summary>
    public static event EventHandler? LicenseChanged;

    /// <summary>Stores the subscription state and notifies listeners.</summary>
    public static void UpdateLicense(LicenseStatus status)
    {
        // The property is set before the event fires, so handlers read the new status; the sender
        // is null because both members are static.
        License = status;
        LicenseChanged?.Invoke(null, EventArgs.Empty);
    }

    private async Task StartWebServerIfEnabledAsync()
    {
        try
        {
            var settings = _services!.GetRequiredService<ISettingsService>();
            var s = await settings.GetAsync(true);
            // The server starts only when settings enable it. Any failure, including loading the
            // settings, is swallowed, and the app runs without the website.
            if (s.IsWebServerEnabled)
            {
                var web = _services!.GetRequiredService<LanWebServer>();
                await web.StartAsync(AppConfig.GetConnectionString(), _services!);
            }
        }
        catch (Exception)
        {
            // Best effort
        }
    }

    /// <summary>
    /// Once per run: when the website is running but its firewall rule is missing,
    /// tries to add the rule and reports the outcome.
    /// </summary>
    private async Task EnsureFirewallAsync()
    {
        if (_firewallChecked || _services is null) return;
        // The flag is set before the first await, so a second call made while the check is still
        // running returns immediately.
        _firewallChecked = true;

        var web = _services.GetRequiredService<LanWebServer>();
        // If the server is not running or the rule already exists, nothing is changed, and the
        // flag still prevents another check this run.
        if (!web.IsRunning || await NetworkAccess.IsFirewallRuleInstalledAsync()) return;

        var added = await NetworkAccess.InstallFirewallRuleAsync();
        var snack = _services.GetRequiredService<ISnackbarService>();
        // Shows one of two messages, depending on whether adding the firewall rule succeeded.
        snack.Show(added
            ? "تم فتح منفذ نسخة الويب في جدار الحماية للشبكة المحلية"
            : "لم يُفتح منفذ الويب في جدار الحماية؛ يمكنك فتحه من الإعدادات ← الوصول من الشبكة");
    }


    /// <summary>True when the database has no users yet (fresh install) — only then may the
    /// setup screen run.</summary>
    private async Task<bool> NeedsInitialSetupAsync()
    {
        var initializer = _services!.GetRequiredService<DbInitializer>();
        try
        {
            // Task.Run keeps the database work off the UI thread; the schema is initialized before
            // the user count is read.
            return await Task.Run(async () =>
            {
                await initializer.InitializeAsync();
                return !await initializer.HasUsersAsync();
            });
        }
        catch (Exception)
        {
            // An unreachable database must not force the setup screen (the login screen explains connectivity).
            return false;
        }
    }

    private void ShowInitialSetup()
    {
        var window = _services!.GetRequiredService<InitialSetupView>();
        // The window's DataContext must be this view model, or the cast throws.
        var vm = (InitialSetupViewModel)window.DataContext;

        // The main window opens before setup closes, so the application always has at least one
        // open window during the switch.
        vm.SetupCompleted += (_, _) =>
        {
            ShowMain();
            window.Close();
        };

        // Keeps Application.MainWindow pointing at the window that is currently visible.
        MainWindow = window;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        var services = _services;
        // The field is cleared first, so the static Services property returns null from here on
        // and the container is not disposed a second time.
        _services = null;
        if (services is not null)
        {
            // Disposal runs on the thread pool: the web server first, then the container. The wait
            // is capped at 6 seconds, after which exit continues without it.
            Task.Run(async () =>
            {
                var web = services.GetService<LanWebServer>();
                if (web is not null) await web.DisposeAsync();
                await services.DisposeAsync();
            }).Wait(TimeSpan.FromSeconds(6));
        }
        base.OnExit(e);
    }

    private void ShowLogin()
    {
        var window = _services!.GetRequiredService<LoginWindow>();
        var vm = (LoginViewModel)window.DataContext;

        vm.LoginSucceeded += (_, _) =>
        {
            ShowMain();
            window.Close();
        };
        // Login can also send the user back to initial setup, for example when setup turns out to
        // be required.
        vm.SetupRequired += (_, _) =>
        {
            ShowInitialSetup();
            window.Close();
        };

        MainWindow = window;
        window.Show();
    }

    private void ShowMain()
    {
        var window = _services!.GetRequiredService<MainWindow>();
        var viewModel = (MainViewModel)window.DataContext;

        // The same three worker instances are started below and stopped on logout, so start and
        // stop act on the same objects.
        var workers = new PeriodicWorker[]
        {
            _services!.GetRequiredService<CloudSyncWorker>(),
            _services!.GetRequiredService<StockMonitorWorker>(),
            _services!.GetRequiredService<PickupReminderWorker>(),
        };

        // Order on logout: stop the workers, end the session, open login, then close the main
        // window.
        viewModel.LogoutRequested += (_, _) =>
        {
            foreach (var worker in workers)
            {
                worker.Stop();
            }
            _services!.GetRequiredService<IUserSession>().SignOut();
            ShowLogin();
            window.Close();
        };

        // The view model is disposed however the window closes, whether through logout or by the
        // user.
        window.Closed += (_, _) => viewModel.Dispose();

        MainWindow = window;
        window.Show();

        if (_updateMonitor != null) _updateMonitor.Stop();
        _updateMonitor = new UpdateMonitor(_services!);
        _updateMonitor.Start();

        // `== true` means a null License shows no offline notice.
        if (License?.IsOffline == true)
        {
            var notifier = _services!.GetRequiredService<ISnackbarService>();
            notifier.Show("تعمل في وضع عدم الاتصال (Offline Mode) — يُعاد التحقق من الاشتراك عند توفر الإنترنت");
        }

        _ = EnsureFirewallAsync();

        // Start background workers
        foreach (var worker in workers)
        {
            worker.Start();
        }
    }

    /// <summary>
    /// Surfaces events raised by the always-on background workers as plain popups.
    /// Subscriptions live for the whole application lifetime (the workers are singletons).
    /// A successful send is confirmed with a notification so delivery is visible at a glance.
    /// </summary>
    public static void SubscribeToBackgroundAlerts(IServiceProvider services)
    {
        var snackbar = services.GetRequiredService<ISnackbarService>();
        var notifications = services.GetRequiredService<INotificationService>();
        // Events can arrive on worker threads, so each handler below posts its UI work to this
        // dispatcher with BeginInvoke.
        var dispatcher = Application.Current.Dispatcher;

        var whatsapp = services.GetRequiredService<IWhatsAppService>();
        whatsapp.MessageProcessed += (_, result) =>
        {
            dispatcher.BeginInvoke(() =>
            {
                // A success shows only a notification; a failure shows both a notification and a
                // snackbar containing the error text.
                if (result.Success)
                {
                    notifications.Show("صيانجي — واتساب", $"تم إرسال الرسالة بنجاح إلى +{result.Phone}");
                }
                else
                {
                    notifications.Show("صيانجي — تعذر إرسال الواتساب", $"+{result.Phone}: {result.Error}");
                    snackbar.Show($"تعذر إرسال الواتساب إلى +{result.Phone}: {result.Error}");
                }
            });
        };

        var stockMonitor = services.GetRequiredService<IStockMonitor>();
        stockMonitor.LowStockDetected += (_, alerts) =>
        {
            dispatcher.BeginInvoke(() =>
            {
                // With 5 alerts, the first 3 are listed as name (quantity) and a suffix with the
                // count 2 is appended; with 3 or fewer, all alerts are listed.
                var preview = alerts.Count <= 3 ? string.Join("، ", alerts.Select(a => $"{a.ItemName} ({a.Quantity})"))
                    : string.Join("، ", alerts.Take(3).Select(a => $"{a.ItemName} ({a.Quantity})")) + $" و{alerts.Count - 3} أخرى";
                snackbar.Show($"تنبيه مخزون: {preview} بلغت حد الطلب — أُضيفت إلى مسودة طلب شراء");
            });
        };

        var reminder = services.GetRequiredService<PickupReminderWorker>();
        // Both reminder events show a snackbar naming the customer and the order Id.
        reminder.ReminderSent += (_, device) =>
        {
            dispatcher.BeginInvoke(() =>
                snackbar.Show($"تذكير استلام: أُرسل تذكير واتساب إلى {device.CustomerName} لأمر رقم {device.Id}"));
        };
        reminder.FeedbackSent += (_, device) =>
        {
            dispatcher.BeginInvoke(() =>
                snackbar.Show($"طلب تقييم: أُرسلت رسالة تقييم إلى {device.CustomerName} لأمر رقم {device.Id}"));
        };
    }

    private void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        System.Windows.MessageBox.Show(
            e.Exception.Message,
            "صيانجي - خطأ غير متوقع", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error,
            System.Windows.MessageBoxResult.OK, System.Windows.MessageBoxOptions.RightAlign | System.Windows.MessageBoxOptions.RtlReading);
        // Marking the exception handled keeps the application running after the message box is
        // closed.
        e.Handled = true;
    }
}
