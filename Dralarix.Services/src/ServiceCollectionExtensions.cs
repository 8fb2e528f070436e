using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Licensing;
using Dralarix.Core.Updates;
using Dralarix.Services.Background;
using Dralarix.Services.Compatibility;
using Dralarix.Services.Customers;
using Dralarix.Services.Inventory;
using Dralarix.Services.Licensing;
using Dralarix.Services.Orders;
using Dralarix.Services.Printing;
using Dralarix.Services.Purchasing;
using Dralarix.Services.Reports;
using Dralarix.Services.Security;
using Dralarix.Services.Suppliers;
using Dralarix.Services.Tracking;
using Dralarix.Services.WhatsApp;
using Dralarix.Services.Updates;

namespace Dralarix.Services;

/// <summary>
/// تسجيل خدمات المحل. Each service takes Func&lt;IUnitOfWork&gt; (from AddDralarixData) for a fresh
/// unit of work per call, so all are singletons; the session is the one desktop user's.
/// </summary>
public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddDralarixServices(this IServiceCollection services)
    {
        services.AddSingleton<IUserSession, UserSession>();
        services.AddSingleton<IAuthService, AuthService>();
        services.AddSingleton<IUserService, UserService>();
        services.AddSingleton<ICustomerService, CustomerService>();
        services.AddSingleton<IDeviceModelService, DeviceModelService>();
        services.AddSingleton<IInventoryService, InventoryService>();
        services.AddSingleton<IPurchasingService, PurchasingService>();
        services.AddSingleton<ISupplierService, SupplierService>();
        services.AddSingleton<IReportService, ReportService>();
        services.AddSingleton<IShiftService, ShiftService>();
        services.AddSingleton<ITechnicianAccountService, TechnicianAccountService>();

        // One instance, so its sync lock serialises every sync; it owns its HttpClient.
        services.AddSingleton<ICloudTrackingService>(provider => new CloudTrackingService(
            new HttpClient(), provider.GetRequiredService<ISettingsService>(), provider.GetRequiredService<Func<IUnitOfWork>>()));

        // Printing builds WPF objects and runs on the UI thread.
        services.AddSingleton<IReceiptPrintService, ReceiptPrintService>();
        services.AddSingleton<IDeviceStickerPrintService, StickerPrintService>();

        // Licensing keeps the cloud session and the device id for the whole run.
        services.AddSingleton<IDeviceFingerprintService, DeviceFingerprintService>();
        services.AddSingleton<IAuthenticationService, AuthenticationService>();
        services.AddSingleton<ITrialSecurityService, TrialSecurityService>();

        // Cloud tracking and updates: the worker App starts pushes orders to the tracking
        // website; the update service reads the update server's manifest.
        services.AddSingleton<CloudSyncWorker>();
        services.AddSingleton<IUpdateService>(_ => new UpdateService(new HttpClient()));

        // Orders: the order service, and the stock monitor, one worker that is also the IStockMonitor.
        services.AddSingleton<IOrderService, OrderService>();
        services.AddSingleton<StockMonitorWorker>();
        services.AddSingleton<IStockMonitor>(provider => provider.GetRequiredService<StockMonitorWorker>());

        // WhatsApp: the options as last saved, one browser session behind both interfaces,
        // and the pickup reminders.
        services.AddSingleton<WhatsAppOptionsStore>();
        services.AddSingleton<IWhatsAppOptionsStore>(provider => provider.GetRequiredService<WhatsAppOptionsStore>());
        services.AddSingleton(provider => provider.GetRequiredService<WhatsAppOptionsStore>().Load());
        services.AddSingleton<WhatsAppWebService>();
        services.AddSingleton<IWhatsAppService>(provider => provider.GetRequiredService<WhatsAppWebService>());
        services.AddSingleton<IWhatsAppSessionManager>(provider => provider.GetRequiredService<WhatsAppWebService>());
        services.AddSingleton<PickupReminderWorker>();

        // Compatibility page and printer list: one compatibility service per page, as its
        // global search keeps the term's results between pages.
        services.AddTransient<ICompatibilityService, CompatibilityService>();
        services.AddSingleton<IPrinterCatalog, PrinterCatalog>();

        return services;
    }
}
