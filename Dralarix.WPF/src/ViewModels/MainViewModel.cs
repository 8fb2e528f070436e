using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;
using Dralarix.Core.Entities;
using Dralarix.Core.Interfaces;
using Dralarix.WPF.Infrastructure;
using Dralarix.WPF.Navigation;

namespace Dralarix.WPF.ViewModels;

/// <summary>
/// The shell of the main window: the sidebar pages the signed-in user may open, the current page,
/// the Ctrl+S / Ctrl+F shortcuts, the snackbar and logout.
/// </summary>
public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// This order is the sidebar order, and the first item the user may open becomes the start
    /// page.
    /// </summary>
    private static readonly NavItem[] AllItems =
    [
        new(AppPage.Dashboard, "الرئيسية", PackIconKind.ViewDashboardOutline),
        new(AppPage.NewOrder, "استلام جهاز", PackIconKind.PlusBoxOutline, nameof(AppUser.CanAddOrder)),
        new(AppPage.Devices, "سجل الأجهزة", PackIconKind.CellphoneCog),
        new(AppPage.Compatibilities, "توافق القطع", PackIconKind.LinkVariant),
        new(AppPage.Inventory, "المخزن", PackIconKind.Warehouse, nameof(AppUser.CanViewInventory)),
        new(AppPage.Purchasing, "طلبات الشراء", PackIconKind.CartOutline, nameof(AppUser.CanViewInventory)),
        new(AppPage.Suppliers, "الموردون", PackIconKind.TruckOutline, nameof(AppUser.CanManageSuppliers)),
        new(AppPage.Reports, "التقارير المالية", PackIconKind.ChartBar, nameof(AppUser.CanViewFinancials)),
        new(AppPage.ShiftClosing, "تقفيل الوردية", PackIconKind.CashRegister, nameof(AppUser.CanCloseShift)),
        new(AppPage.TechnicianAccounts, "حسابات الفنيين", PackIconKind.AccountHardHat, nameof(AppUser.CanViewFinancials)),
        new(AppPage.WhatsApp, "واتساب", PackIconKind.Whatsapp, nameof(AppUser.CanSendWhatsApp)),
        new(AppPage.Users, "المستخدمون", PackIconKind.AccountMultiple, nameof(AppUser.CanManageUsers)),
        new(AppPage.AuditLog, "سجل المراقبة", PackIconKind.History, nameof(AppUser.CanManageUsers)),
        new(AppPage.Settings, "الإعدادات", PackIconKind.CogOutline, nameof(AppUser.CanAccessSettings)),
    ];

    private readonly IServiceProvider _services;
    private readonly IUserSession _session;
    private readonly ISnackbarService _snackbar;
    // Set while navigation moves the sidebar selection itself, so that change does not navigate again.
    private bool _navigating;

    [ObservableProperty]
    private NavItem? _selectedNavItem;

    [ObservableProperty]
    private object? _currentPage;

    public MainViewModel(IServiceProvider services, IUserSession session, ISnackbarService snackbar)
    {
        _services = services;
        _session = session;
        _snackbar = snackbar;
        // Filtered once here, so a change in the user's rights shows only in a new shell.
        NavItems = AllItems.Where(i => i.IsAllowedFor(session.CurrentUser)).ToList();

        // The handler uses the shell argument instead of capturing this, so the weak registration
        // does not keep the view model alive.
        WeakReferenceMessenger.Default.Register<MainViewModel, NavigateMessage>(
            this, (shell, message) => shell.Navigate(message.Page, message.Parameter));
        // A static event holds this instance until Dispose unsubscribes.
        App.LicenseChanged += OnLicenseChanged;

        // With no allowed page, CurrentPage stays null.
        if (NavItems.Count > 0)
            Navigate(NavItems[0].Page, null);
    }

    public event EventHandler? LogoutRequested;

    public IReadOnlyList<NavItem> NavItems { get; }

    public ISnackbarMessageQueue SnackbarQueue => _snackbar.Queue;

    public string UserName => _session.CurrentUser?.Name ?? _session.UserName;

    public string LicenseBanner => App.License?.Banner ?? "غير مفعل";

    partial void OnSelectedNavItemChanged(NavItem? value)
    {
        // Navigate sets SelectedNavItem itself; without the flag that change would navigate a
        // second time.
        if (value is not null && !_navigating)
            Navigate(value.Page, null);
    }

    /// <summary>
    /// Opens a fresh page ViewModel (all are transient), hands it the parameter, then runs its
    /// load command. Pages the user may not open stay closed.
    /// </summary>
    private void Navigate(AppPage page, object? parameter)
    {
        // Messages can only open pages in NavItems, so a page outside the user's rights never
        // opens this way.
        var item = NavItems.FirstOrDefault(i => i.Page == page);
        if (item is null)
        {
            _snackbar.Show("لا تملك صلاحية فتح هذه الصفحة");
            return;
        }

        _navigating = true;
        SelectedNavItem = item;
        _navigating = false;

        // Pages with no view model in PageViewModelType get a placeholder with the sidebar title
        // and icon.
        var pageType = PageViewModelType(page);
        var viewModel = pageType is null
            ? new PlaceholderViewModel(item.Title, item.Icon)
            : _services.GetRequiredService(pageType);

        // The parameter is applied before loading: NewOrder seeds a warranty return and Devices
        // picks its tab inside their load.
        if (viewModel is INavigationAware aware)
            aware.OnNavigatedTo(parameter);
        CurrentPage = viewModel;
        // Execute starts the load without waiting, so Navigate returns before the page has its
        // data.
        LoadCommandOf(viewModel)?.Execute(null);
    }

    /// <summary>
    /// A new AppPage needs a case here and in LoadCommandOf, or it opens as a placeholder or
    /// without loading.
    /// </summary>
    private static Type? PageViewModelType(AppPage page) => page switch
    {
        AppPage.Dashboard => typeof(DashboardViewModel),
        AppPage.NewOrder => typeof(NewOrderViewModel),
        AppPage.Devices => typeof(DevicesListViewModel),
        AppPage.Compatibilities => typeof(CompatibilityViewModel),
        AppPage.Inventory => typeof(InventoryViewModel),
        AppPage.Purchasing => typeof(PurchaseOrdersViewModel),
        AppPage.Suppliers => typeof(SuppliersViewModel),
        AppPage.Reports => typeof(FinancialReportsViewModel),
        AppPage.ShiftClosing => typeof(ShiftClosingViewModel),
        AppPage.TechnicianAccounts => typeof(TechnicianAccountsViewModel),
        AppPage.WhatsApp => typeof(WhatsAppSettingsViewModel),
        AppPage.Users => typeof(UsersViewModel),
        AppPage.AuditLog => typeof(AuditLogViewModel),
        AppPage.Settings => typeof(SettingsViewModel),
        _ => null,
    };

    /// <summary>The command that fills a page when it opens (Compatibility loads in OnNavigatedTo).</summary>
    private static IAsyncRelayCommand? LoadCommandOf(object page) => page switch
    {
        DashboardViewModel p => p.LoadCommand,
        NewOrderViewModel p => p.LoadCommand,
        DevicesListViewModel p => p.InitializeCommand,
        InventoryViewModel p => p.LoadCommand,
        PurchaseOrdersViewModel p => p.LoadCommand,
        SuppliersViewModel p => p.LoadCommand,
        FinancialReportsViewModel p => p.LoadCommand,
        ShiftClosingViewModel p => p.LoadCommand,
        TechnicianAccountsViewModel p => p.LoadCommand,
        UsersViewModel p => p.LoadCommand,
        AuditLogViewModel p => p.LoadCommand,
        SettingsViewModel p => p.LoadCommand,
        _ => null,
    };

    /// <summary>Ctrl+S: saves the current page when it supports it.</summary>
    [RelayCommand]
    private void Save()
    {
        if (CurrentPage is IHotkeySave page)
            page.SaveFromHotkey();
    }

    /// <summary>Ctrl+F: moves the focus to the current page's search box.</summary>
    [RelayCommand]
    private void FocusSearch()
    {
        if (CurrentPage is ISearchHost)
            WeakReferenceMessenger.Default.Send(new FocusSearchMessage());
    }

    [RelayCommand]
    private void Logout() => LogoutRequested?.Invoke(this, EventArgs.Empty);

    private void OnLicenseChanged(object? sender, EventArgs e) => OnPropertyChanged(nameof(LicenseBanner));

    public void Dispose()
    {
        WeakReferenceMessenger.Default.UnregisterAll(this);
        App.LicenseChanged -= OnLicenseChanged;
        // Releases the last page so it can be collected.
        CurrentPage = null;
    }
}
