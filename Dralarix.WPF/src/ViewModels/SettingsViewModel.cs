/*
 * Backs the settings page, which edits the shop profile, receipt and sticker printing, the
 * tracking API fields, the logo, device types, backups, the cloud account and the local web
 * server. LoadAsync copies the stored settings record into the observable fields and refills the
 * printer and device-type lists. SaveAsync validates those fields and writes them back as one new
 * AppSettings object under the remembered record id. The web-server toggle is different: it saves
 * its own flag at once and starts or stops the server, guarded by a flag so that loading the
 * stored value does not trigger it. Most commands go through RunAsync, which sets IsBusy and turns
 * any exception into a snackbar message.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dralarix.Core.Entities;
using Dralarix.Core.Interfaces;
using Dralarix.Services.Printing;
using Dralarix.WPF.Infrastructure;
using Dralarix.WPF.Navigation;
using CommunityToolkit.Mvvm.Messaging;

namespace Dralarix.WPF.ViewModels;

/// <summary>إعدادات المركز: طباعة الفواتير، الملصقات، النسخ الاحتياطي، والأنواع.</summary>
public partial class SettingsViewModel : ObservableObject, IHotkeySave
{
    /// <summary>
    /// The Backup and Restore commands share this filter, so both dialogs show only .bak files.
    /// </summary>
    private const string BackupFilter = "نسخة احتياطية (*.bak)|*.bak";

    /// <summary>
    /// Each database operation calls this factory for a new unit of work and disposes it when that
    /// operation ends.
    /// </summary>
    private readonly Func<IUnitOfWork> _unitOfWorkFactory;
    private readonly ISettingsService _settings;
    private readonly IBackupService _backup;
    private readonly IPrinterCatalog _printers;
    private readonly ILogService _log;
    private readonly IDialogService _dialogs;
    private readonly ISnackbarService _snackbar;

    /// <summary>
    /// Set from the loaded record in LoadAsync and sent back as Id in SaveAsync, so a save targets
    /// the record that was loaded. It stays 0 until the first load or save.
    /// </summary>
    private int _settingsId;

    [ObservableProperty]
    private System.Windows.Media.ImageSource? _logoPreview;

    [ObservableProperty]
    private bool _autoPrintOnSave;

    [ObservableProperty]
    private bool _autoSendWhatsAppOnSave;

    [ObservableProperty]
    private bool _autoPrintDeviceSticker;

    [ObservableProperty]
    private bool _stickerShowDeviceType;

    [ObservableProperty]
    private bool _stickerShowProblem;

    [ObservableProperty]
    private bool _stickerShowInvoiceNumber;

    [ObservableProperty]
    private bool _stickerShowDate;

    [ObservableProperty]
    private bool _stickerShowCost;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _companyName = string.Empty;

    [ObservableProperty]
    private string _phone1 = string.Empty;

    [ObservableProperty]
    private string _phone2 = string.Empty;

    [ObservableProperty]
    private string _address = string.Empty;

    [ObservableProperty]
    private string _receiptHeader = string.Empty;

    [ObservableProperty]
    private string _receiptFooter = string.Empty;

    [ObservableProperty]
    private string _printerName = string.Empty;

    [ObservableProperty]
    private string _stickerPrinter = string.Empty;

    /// <summary>
    /// A change here also refreshes HasLogo and re-evaluates whether RemoveLogoCommand can run.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLogo))]
    [NotifyCanExecuteChangedFor(nameof(RemoveLogoCommand))]
    private string _shopLogoPath = string.Empty;

    /// <summary>
    /// Starts on the first option; LoadAsync replaces it with the stored size, or keeps the first
    /// option when the stored size matches none.
    /// </summary>
    [ObservableProperty]
    private PaperOption _selectedPaper = PaperOption.All[0];

    /// <summary>
    /// The three sticker values start at the print service defaults and are replaced by the stored
    /// values on load.
    /// </summary>
    [ObservableProperty]
    private double _stickerWidth = StickerPrintService.DefaultWidthMm;

    [ObservableProperty]
    private double _stickerHeight = StickerPrintService.DefaultHeightMm;

    [ObservableProperty]
    private double _stickerFontSize = StickerPrintService.DefaultFontSize;

    [ObservableProperty]
    private string _trackingApiUrl = string.Empty;

    [ObservableProperty]
    private string _trackingApiKey = string.Empty;

    [ObservableProperty]
    private string _trackingSecretKey = string.Empty;

    [ObservableProperty]
    private string _newDeviceTypeName = string.Empty;

    #region النسخة السحابية

    private readonly Dralarix.Core.Licensing.IAuthenticationService _cloudAuth;

    /// <summary>بريد الحساب السحابي المسجّل حالياً، أو "—" عند عدم تسجيل الدخول.</summary>
    public string CloudAccountEmail
    {
        get
        {
            // Computed from the current session on every read rather than stored.
            var session = _cloudAuth.CurrentSession;
            // The property pattern matches only a non-null session whose IsLoggedIn is true; a
            // null session or a logged-out one gives the dash.
            return session is { IsLoggedIn: true } ? session.Email : "—";
        }
    }

    /// <summary>هل هناك جلسة سحابية نشطة؟ يفيد حالة أزرار الحساب.</summary>
    public bool IsCloudLoggedIn
    {
        get
        {
            var session = _cloudAuth.CurrentSession;
            return session is { IsLoggedIn: true };
        }
    }

    #endregion

    /// <summary>
    /// The constructor only stores the services; fields stay at their defaults until LoadCommand
    /// runs.
    /// </summary>
    public SettingsViewModel(
        Func<IUnitOfWork> unitOfWorkFactory,
        ISettingsService settings,
        IBackupService backup,
        IPrinterCatalog printers,
        ILogService log,
        IDialogService dialogs,
        ISnackbarService snackbar,
        Dralarix.Core.Licensing.IAuthenticationService cloudAuth)
    {
        _cloudAuth = cloudAuth;

        _unitOfWorkFactory = unitOfWorkFactory;
        _settings = settings;
        _backup = backup;
        _printers = printers;
        _log = log;
        _dialogs = dialogs;
        _snackbar = snackbar;
    }

    /// <summary>Shortcut ctrl+s: same as pressing the save button.</summary>
    public void SaveFromHotkey()
    {
        // Running through the generated command rather than calling SaveAsync directly keeps the
        // same path as the save button.
        SaveCommand.Execute(null);
    }

    /// <summary>نص حالة الترخيص المعروض في تبويب "النسخة والترخيص".</summary>
    public string LicenseBanner => App.License?.Banner ?? "غير مفعل";

    /// <summary>version shown in the UI (from the running assembly)</summary>
    public string AppVersion
    {
        get
        {
            // GetEntryAssembly can return null, and then the version shows as empty text.
            var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
            return version == null ? string.Empty : $"v{version.Major}.{version.Minor}.{version.Build}";
        }
    }

    [RelayCommand]
    private Task CheckForUpdatesAsync() => App.CheckForUpdatesAsync(manual: true);

    /// <summary>تسجيل الخروج من الحساب السحابي ثم إعادة تشغيل البرنامج للعودة إلى شاشة تسجيل الدخول.</summary>
    [RelayCommand]
    private void LogoutCloud()
    {
        // Cancelling the confirmation returns with the session and the app left as they are.
        if (!_dialogs.Confirm(
                "سيتم تسجيل الخروج من حسابك في صيانجي برو وإعادة تشغيل البرنامج. متابعة؟",
                "تسجيل الخروج"))
            return;

        // Logout comes before Restart, so the restarted app finds no session.
        _cloudAuth.Logout();
        App.Restart();
    }

    #region شبكة الهاتف

    [ObservableProperty]
    private System.Windows.Media.ImageSource? _qrCode;

    [ObservableProperty]
    private bool _isWebServerRunning;

    [ObservableProperty]
    private bool _isWebServerEnabled;

    [ObservableProperty]
    private bool _isTogglingWebServer;

    /// <summary>
    /// Raised by LoadAsync while it copies the stored flag into IsWebServerEnabled, so that
    /// assignment updates the switch without starting or stopping the server or saving again.
    /// </summary>
    private bool _syncingWebServerToggle;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenFirewallCommand))]
    private bool _isFirewallOpen;

    [ObservableProperty]
    private string _webServerStatus = string.Empty;

    [ObservableProperty]
    private string _qrUrl = string.Empty;

    partial void OnQrUrlChanged(string value)
    {
        // Blank text clears the image; any other URL gets a newly generated QR image.
        QrCode = string.IsNullOrWhiteSpace(value) ? null : Dralarix.Web.NetworkAccess.CreateQrCode(value, 360);
    }

    partial void OnIsWebServerEnabledChanged(bool value)
    {
        // The task is not awaited; ToggleWebServerAsync catches its own exceptions and shows them
        // in the snackbar.
        if (!_syncingWebServerToggle)
            _ = ToggleWebServerAsync(value);
    }

    /// <summary>يشغّل خادم الويب المحلي أو يوقفه، ويحفظ اختيار المستخدم ليبقى كذلك بعد إعادة التشغيل.</summary>
    private async Task ToggleWebServerAsync(bool enable)
    {
        // When no LanWebServer is registered, nothing is saved or started and the switch keeps the
        // value the user set.
        if (App.Services?.GetService(typeof(Dralarix.Web.LanWebServer)) is not Dralarix.Web.LanWebServer server)
            return;

        IsTogglingWebServer = true;
        try
        {
            // A fresh copy of the stored settings is read and only IsWebServerEnabled is changed,
            // so other unsaved edits on the page are not written by this toggle.
            var settings = await _settings.GetAsync(forceRefresh: true);
            settings.IsWebServerEnabled = enable;
            await _settings.SaveAsync(settings);

            if (enable)
            {
                // The firewall rule is checked only after a successful start, and installed only
                // when it is missing.
                await server.StartAsync(AppConfig.GetConnectionString(), App.Services);
                // تثبيت قاعدة الجدار عند تشغيل خادم الويب إن لم تكن مثبتة
                if (server.IsRunning && !await Dralarix.Web.NetworkAccess.IsFirewallRuleInstalledAsync())
                    await Dralarix.Web.NetworkAccess.InstallFirewallRuleAsync();
            }
            else
            {
                await server.StopAsync();
            }

            // The enable message depends on whether the server really came up; a failed start
            // shows the server's Error text.
            _snackbar.Show(enable
                ? (server.IsRunning
                    ? "تم تشغيل خادم الويب المحلي"
                    : "تعذر تشغيل خادم الويب: " + server.Error)
                : "تم إيقاف خادم الويب المحلي وإغلاق المنفذ");
        }
        catch (Exception ex)
        {
            _snackbar.Show("تعذر تغيير حالة خادم الويب: " + ex.Message);
        }
        finally
        {
            // The finally block always runs LoadNetworkAsync, so status, QR code and firewall
            // state match the real server even after an exception.
            IsTogglingWebServer = false;
            await LoadNetworkAsync();
        }
    }

    /// <summary>يحدّث عرض حالة الخادم ورمز QR وفحص جدار الحماية.</summary>
    private async Task LoadNetworkAsync()
    {
        // A missing server counts as not running.
        var server = App.Services?.GetService(typeof(Dralarix.Web.LanWebServer)) as Dralarix.Web.LanWebServer;
        IsWebServerRunning = server?.IsRunning ?? false;
        // When stopped, the server's Error text is appended after a colon only if it is not blank.
        WebServerStatus = IsWebServerRunning
            ? "نسخة الويب تعمل على المنفذ 5000"
            : "نسخة الويب متوقفة" + (string.IsNullOrWhiteSpace(server?.Error) ? string.Empty : ": " + server.Error);

        QrUrl = Dralarix.Web.NetworkAccess.GetAccessUrl();

        // Setting this also refreshes whether OpenFirewallCommand can run.
        IsFirewallOpen = await Dralarix.Web.NetworkAccess.IsFirewallRuleInstalledAsync();
    }

    [RelayCommand]
    private void CopyUrl(string? url)
    {
        // Blank or null input is ignored, so the clipboard is left unchanged.
        if (string.IsNullOrWhiteSpace(url))
            return;
        System.Windows.Clipboard.SetText(url);
        _snackbar.Show("نُسخ الرابط: " + url);
    }

    /// <summary>
    /// The command is enabled only while the firewall rule is not detected.
    /// </summary>
    private bool CanOpenFirewall() => !IsFirewallOpen;

    [RelayCommand(CanExecute = nameof(CanOpenFirewall))]
    private async Task OpenFirewallAsync()
    {
        // The result of the attempt decides both the new state and which message is shown.
        IsFirewallOpen = await Dralarix.Web.NetworkAccess.EnsureFirewallRuleAsync();
        _snackbar.Show(IsFirewallOpen
            ? "تم فتح المنفذ في جدار الحماية للشبكة المحلية"
            : "لم يُفتح المنفذ (رُفضت صلاحيات المسؤول أو تعذر التنفيذ)");
    }

    #endregion

    /// <summary>
    /// Also serves as the CanExecute check for RemoveLogoCommand.
    /// </summary>
    public bool HasLogo => !string.IsNullOrWhiteSpace(ShopLogoPath);

    /// <summary>
    /// Logos are stored next to the program in an Assets folder, not in the user's chosen location.
    /// </summary>
    private static string LogoDirectory
        => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets");

    partial void OnShopLogoPathChanged(string value)
    {
        // Runs on every path change, so clearing the path also clears the preview.
        LogoPreview = LoadPreview(value);
    }

    /// <summary>اختيار شعار المحل: ينسخ الصورة إلى مجلد Assets بالبرنامج (اسم ثابت)
    /// ليظل متاحاً مهما حُرّك الملف الأصلي، ثم ينبّه لحفظ الإعدادات.</summary>
    [RelayCommand]
    private void BrowseLogo()
    {
        var source = _dialogs.PickOpenFile("اختيار شعار المحل", "صور (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg");
        // A null result means the dialog was cancelled.
        if (source == null)
            return;

        try
        {
            // LoadPreview returns null for a file that cannot be decoded. The pick is checked
            // before anything in Assets is overwritten or deleted, so an unreadable image leaves
            // the saved logo in place and is never saved.
            if (LoadPreview(source) == null)
            {
                _snackbar.Show("تعذر قراءة الصورة المختارة؛ اختر ملف PNG أو JPG صالحاً");
                return;
            }
            Directory.CreateDirectory(LogoDirectory);
            // Only .png keeps its extension; any other pick, such as "Logo.JPEG", is saved as
            // shop_logo.jpg.
            var extension = Path.GetExtension(source).ToLowerInvariant();
            var target = Path.Combine(
                LogoDirectory,
                "shop_logo" + (extension == ".png" ? ".png" : ".jpg"));

            // Copying is skipped when the pick is already the target file, as happens when the
            // saved logo is picked again.
            if (!string.Equals(Path.GetFullPath(source), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                File.Copy(source, target, overwrite: true);
            // Removes the other shop_logo file, such as an old shop_logo.png after a .jpg is
            // chosen, so only one logo file remains.
            foreach (var stale in Directory.GetFiles(LogoDirectory, "shop_logo.*")
                         .Where(f => !string.Equals(f, target, StringComparison.OrdinalIgnoreCase)))
                File.Delete(stale);

            // Clearing first also makes OnShopLogoPathChanged reload the preview from the newly
            // copied file.
            ShopLogoPath = string.Empty; // يطلق إشعاراً عاماً حتى عند إعادة اختيار نفس الاسم
            ShopLogoPath = target;
            _snackbar.Show("تم نسخ الشعار؛ اضغط «حفظ الإعدادات» لاعتماده في الفواتير");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _snackbar.Show("تعذر نسخ الشعار إلى مجلد البرنامج: " + ex.Message);
        }
    }

    [RelayCommand(CanExecute = nameof(HasLogo))]
    private void RemoveLogo()
    {
        // Only the path is cleared; the copied file stays in Assets, and the change is stored only
        // by a later save.
        ShopLogoPath = string.Empty;
        _snackbar.Show("أُزيل الشعار؛ اضغط «حفظ الإعدادات» لتُطبع الفواتير بالنص فقط");
    }

    private static System.Windows.Media.ImageSource? LoadPreview(string? path)
    {
        // A blank path or a missing file gives no preview without touching the file system
        // further.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return null;

        try
        {
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole image during EndInit, so the file is not held open and
            // BrowseLogo can overwrite or delete it later.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            // Bypasses the image cache so a new file at the same fixed path shows its new content.
            bitmap.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            bitmap.EndInit();
            // Freezing makes the bitmap read-only and usable from any thread.
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception)
        {
            return null; // ملف صورة غير صالح: تظل المعاينة فارغة بدل انهيار صفحة الإعدادات
        }
    }

    /// <summary>الخيارات المعروضة لحجم ورق الإيصال في الواجهة.</summary>
    public IReadOnlyList<PaperOption> PaperOptions => PaperOption.All;

    public ObservableCollection<string> Printers { get; } = new();
    public ObservableCollection<DeviceType> DeviceTypes { get; } = new();

    [RelayCommand]
    private Task LoadAsync() => RunAsync(async () =>
    {
        // Forces a fresh read so the page shows the stored values rather than a cached copy.
        var settings = await _settings.GetAsync(forceRefresh: true);
        _settingsId = settings.Id;
        CompanyName = settings.CompanyName;
        // Nullable stored fields become empty strings for the bindings; SaveAsync turns blanks
        // back into null through NullIfEmpty.
        Phone1 = settings.Phone1 ?? string.Empty;
        Phone2 = settings.Phone2 ?? string.Empty;
        Address = settings.Address ?? string.Empty;
        ReceiptHeader = settings.ReceiptHeader ?? string.Empty;
        ReceiptFooter = settings.ReceiptFooter ?? string.Empty;
        PrinterName = settings.PrinterName ?? string.Empty;
        StickerPrinter = settings.StickerPrinter ?? string.Empty;
        ShopLogoPath = settings.ShopLogoPath ?? string.Empty;
        SelectedPaper = PaperOption.All.FirstOrDefault(p => p.Size == settings.ReceiptPaperSize)
            ?? PaperOption.All[0];
        AutoPrintOnSave = settings.AutoPrintOnSave;
        AutoSendWhatsAppOnSave = settings.AutoSendWhatsAppOnSave;
        AutoPrintDeviceSticker = settings.AutoPrintDeviceSticker;
        // The guard flag is raised only around this one assignment so the change handler skips
        // ToggleWebServerAsync.
        _syncingWebServerToggle = true;
        IsWebServerEnabled = settings.IsWebServerEnabled;
        _syncingWebServerToggle = false;
        StickerShowDeviceType = settings.StickerShowDeviceType;
        StickerShowProblem = settings.StickerShowProblem;
        StickerShowInvoiceNumber = settings.StickerShowInvoiceNumber;
        StickerShowDate = settings.StickerShowDate;
        StickerShowCost = settings.StickerShowCost;
        StickerWidth = settings.StickerWidth;
        StickerHeight = settings.StickerHeight;
        StickerFontSize = settings.StickerFontSize;
        TrackingApiUrl = settings.TrackingApiUrl ?? string.Empty;
        TrackingApiKey = settings.TrackingApiKey ?? string.Empty;
        TrackingSecretKey = settings.TrackingSecretKey ?? string.Empty;

        // Clearing first means repeated loads do not add duplicate printer names.
        Printers.Clear();
        foreach (var name in _printers.GetInstalledPrinters())
            Printers.Add(name);

        // Device types load before the network state; an exception in either stops the rest and
        // RunAsync shows it.
        await LoadDeviceTypesAsync();
        await LoadNetworkAsync();
    });

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        // A BusinessRuleException stops the save before anything is written; RunAsync shows its
        // message unchanged.
        if (string.IsNullOrWhiteSpace(CompanyName))
            throw new Core.Models.BusinessRuleException("أدخل اسم المركز");

        // حدود معقولة لأبعاد الملصق تمنع قيماً تُعطّل الطباعة.
        if (StickerWidth is < 15 or > 150 || StickerHeight is < 10 or > 150)
            throw new Core.Models.BusinessRuleException("أبعاد الملصق بالمليمتر: العرض بين 15 و150، والطول بين 10 و150");
        // The limits are inclusive, so 5 and 40 pass while 4.5 or 41 are rejected.
        if (StickerFontSize is < 5 or > 40)
            throw new Core.Models.BusinessRuleException("حجم خط الملصق بين 5 و40");

        // The record is built from the page fields, with text trimmed and blank optional text
        // stored as null.
        await _settings.SaveAsync(new AppSettings
        {
            Id = _settingsId,
            CompanyName = CompanyName.Trim(),
            Phone1 = NullIfEmpty(Phone1),
            Phone2 = NullIfEmpty(Phone2),
            Address = NullIfEmpty(Address),
            ReceiptHeader = NullIfEmpty(ReceiptHeader),
            ReceiptFooter = NullIfEmpty(ReceiptFooter),
            PrinterName = NullIfEmpty(PrinterName),
            StickerPrinter = NullIfEmpty(StickerPrinter),
            ShopLogoPath = NullIfEmpty(ShopLogoPath),
            ReceiptPaperSize = SelectedPaper.Size,
            AutoPrintOnSave = AutoPrintOnSave,
            AutoSendWhatsAppOnSave = AutoSendWhatsAppOnSave,
            AutoPrintDeviceSticker = AutoPrintDeviceSticker,
            IsWebServerEnabled = IsWebServerEnabled,
            StickerShowDeviceType = StickerShowDeviceType,
            StickerShowProblem = StickerShowProblem,
            StickerShowInvoiceNumber = StickerShowInvoiceNumber,
            StickerShowDate = StickerShowDate,
            StickerShowCost = StickerShowCost,
            StickerWidth = StickerWidth,
            StickerHeight = StickerHeight,
            StickerFontSize = StickerFontSize,
            TrackingApiUrl = NullIfEmpty(TrackingApiUrl),
            TrackingApiKey = NullIfEmpty(TrackingApiKey),
            TrackingSecretKey = NullIfEmpty(TrackingSecretKey)
        });

        // Rereading after the save keeps _settingsId equal to the id of the stored record for the
        // next save.
        var saved = await _settings.GetAsync();
        _settingsId = saved.Id;
        // Other views subscribed to SettingsChangedMessage are told to pick up the new settings.
        WeakReferenceMessenger.Default.Send(new SettingsChangedMessage());
        _snackbar.Show("تم حفظ الإعدادات");
    });

    [RelayCommand]
    private Task AddDeviceTypeAsync() => RunAsync(async () =>
    {
        // The name is trimmed before the checks, so "  Laptop " is compared and stored as
        // "Laptop".
        var name = NewDeviceTypeName.Trim();
        if (name.Length == 0)
            throw new Core.Models.BusinessRuleException("أدخل اسم نوع الجهاز");
        // The duplicate check compares exact, case-sensitive names against the list loaded on this
        // page.
        if (DeviceTypes.Any(t => t.Name == name))
            throw new Core.Models.BusinessRuleException("هذا النوع موجود بالفعل");

        await using var unitOfWork = _unitOfWorkFactory();
        await unitOfWork.DeviceTypes.AddAsync(new DeviceType { Name = name });
        await unitOfWork.CommitAsync();

        // The input is cleared only after the commit succeeds; on failure the typed name stays for
        // correction.
        NewDeviceTypeName = string.Empty;
        await LoadDeviceTypesAsync();
    });

    [RelayCommand]
    private Task DeleteDeviceTypeAsync(DeviceType? type)
    {
        // A null item or a declined confirmation returns without running RunAsync, so IsBusy is
        // never set.
        if (type == null || !_dialogs.Confirm(
                $"سيتم حذف نوع الجهاز ({type.Name}). الأجهزة المسجلة بهذا النوع ستبقى بلا نوع.\nهل أنت متأكد؟",
                "تأكيد الحذف"))
            return Task.CompletedTask;

        return RunAsync(async () =>
        {
            await using var unitOfWork = _unitOfWorkFactory();
            var existing = await unitOfWork.DeviceTypes.GetByIdAsync(type.Id);
            // A type that no longer exists is skipped without error; the list is reloaded either
            // way.
            if (existing != null)
            {
                unitOfWork.DeviceTypes.Remove(existing);
                await unitOfWork.CommitAsync();
            }
            await LoadDeviceTypesAsync();
        });
    }

    [RelayCommand]
    private Task BackupAsync()
    {
        // The suggested file name carries the current local time in yyyy-MM-dd-HHmm form.
        var path = _dialogs.PickSaveFile("حفظ نسخة احتياطية", BackupFilter,
            $"dralarix-{DateTime.Now:yyyy-MM-dd-HHmm}.bak");
        if (path == null)
            return Task.CompletedTask;

        return RunAsync(async () =>
        {
            await _backup.BackupAsync(path);
            await _log.LogEventAsync("نسخة احتياطية", path);
            _snackbar.Show("تم إنشاء النسخة الاحتياطية بنجاح");
        });
    }

    [RelayCommand]
    private Task RestoreAsync()
    {
        var path = _dialogs.PickOpenFile("اختيار نسخة احتياطية للاستعادة", BackupFilter);
        if (path == null)
            return Task.CompletedTask;

        // Both the file pick and this confirmation come before any work, and either one can cancel
        // it.
        if (!_dialogs.Confirm(
                "استعادة النسخة ستستبدل كل البيانات الحالية (الأجهزة، المخزون، الحسابات، المستخدمين) بمحتوى النسخة، ولا يمكن التراجع عنها.\nهل أنت متأكد؟",
                "تأكيد استعادة النسخة الاحتياطية"))
            return Task.CompletedTask;

        return RunAsync(async () =>
        {
            await _backup.RestoreAsync(path);
            await _log.LogEventAsync("استعادة نسخة احتياطية", path);
            _snackbar.Show("تمت الاستعادة. أعد تشغيل البرنامج لتحميل البيانات المستعادة");
            // LoadAsync runs its own RunAsync, so its finally clears IsBusy before this outer call
            // finishes and clears it again.
            await LoadAsync();
        });
    }

    private async Task LoadDeviceTypesAsync()
    {
        // Each refresh uses its own unit of work, separate from any used for adding or removing.
        await using var unitOfWork = _unitOfWorkFactory();
        var types = await unitOfWork.DeviceTypes.GetAllAsync();
        // The list is emptied only after the query returns, so a failed query leaves the old items
        // shown.
        DeviceTypes.Clear();
        foreach (var type in types)
            DeviceTypes.Add(type);
    }

    /// <summary>
    /// Every exception is caught here and never rethrown, so commands built on this never fault.
    /// Business-rule errors show their own text, and any other error is prefixed with a generic
    /// failure message.
    /// </summary>
    private async Task RunAsync(Func<Task> operation)
    {
        IsBusy = true;
        try
        {
            await operation();
        }
        catch (Core.Models.BusinessRuleException ex)
        {
            _snackbar.Show(ex.Message);
        }
        catch (Exception ex)
        {
            _snackbar.Show($"تعذر إتمام العملية: {ex.Message}");
        }
        finally
        {
            // IsBusy is cleared in finally, so a failed operation does not leave the page marked
            // busy.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Blank or whitespace text becomes null; other text is trimmed, so "  abc " becomes "abc".
    /// </summary>
    private static string? NullIfEmpty(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
