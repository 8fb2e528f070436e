/*
 * Presents and edits the WhatsApp settings: the linked WhatsApp Web account, the sending options
 * and the message templates. The constructor copies the injected options object into bindable
 * properties and shows the session's last known account. Browser commands go through
 * RunBrowserAsync, which sets the shared busy state that disables all three browser commands until
 * it clears. Save validates the edited values, writes them back onto that same options instance,
 * and then asks the store to persist them, reporting the outcome with the snackbar.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;
using Dralarix.WPF.Infrastructure;
using Dralarix.WPF.Navigation;

namespace Dralarix.WPF.ViewModels;

/// <summary>
/// Backs the WhatsApp Web browser account (login/profile/test send) and the
/// sending options, persisted for the next run.
/// </summary>
public partial class WhatsAppSettingsViewModel : ObservableObject, IHotkeySave
{
    private readonly IWhatsAppSessionManager _whatsAppSession;
    private readonly IWhatsAppService _whatsApp;
    /// <summary>
    /// This is the options instance the constructor reads from and Save writes back to, so accepted
    /// edits change it in memory before the store saves it.
    /// </summary>
    private readonly WhatsAppOptions _options;
    private readonly IWhatsAppOptionsStore _optionsStore;
    private readonly ISnackbarService _snackbar;

    public WhatsAppSettingsViewModel(
        IWhatsAppSessionManager whatsAppSession,
        IWhatsAppService whatsApp,
        WhatsAppOptions options,
        IWhatsAppOptionsStore optionsStore,
        ISnackbarService snackbar)
    {
        _whatsAppSession = whatsAppSession;
        _whatsApp = whatsApp;
        _options = options;
        _optionsStore = optionsStore;
        _snackbar = snackbar;

        // Assigning the backing fields directly sets the starting values without raising change
        // notifications during construction.
        _countryCode = options.DefaultCountryCode;
        _hiddenMode = options.HiddenMode;
        _fallbackToDesktopApp = options.FallbackToDesktopApp;
        _autoReminderEnabled = options.AutoReminderEnabled;
        _reminderAfterDays = options.ReminderAfterDays;
        _autoFeedbackEnabled = options.AutoFeedbackEnabled;
        _feedbackAfterHours = options.FeedbackAfterHours;
        // Eight groups, one for each template kind, are built from the currently stored variants.
        TemplateGroups =
        [
            new TemplateGroup(WhatsAppTemplate.DeviceReceived, "استلام الجهاز", options.GetTemplates(WhatsAppTemplate.DeviceReceived)),
            new TemplateGroup(WhatsAppTemplate.RepairCompleted, "انتهاء الإصلاح", options.GetTemplates(WhatsAppTemplate.RepairCompleted)),
            new TemplateGroup(WhatsAppTemplate.RepairFailed, "تعذر الإصلاح", options.GetTemplates(WhatsAppTemplate.RepairFailed)),
            new TemplateGroup(WhatsAppTemplate.PickupReminder, "تذكير الاستلام", options.GetTemplates(WhatsAppTemplate.PickupReminder)),
            new TemplateGroup(WhatsAppTemplate.Feedback, "طلب التقييم", options.GetTemplates(WhatsAppTemplate.Feedback)),
            new TemplateGroup(WhatsAppTemplate.ApprovalRequest, "عرض السعر بعد الفحص", options.GetTemplates(WhatsAppTemplate.ApprovalRequest)),
            new TemplateGroup(WhatsAppTemplate.AdditionalFault, "عطل إضافي (إعادة تسعير)", options.GetTemplates(WhatsAppTemplate.AdditionalFault)),
            new TemplateGroup(WhatsAppTemplate.OrderFinished, "إنهاء الأمر", options.GetTemplates(WhatsAppTemplate.OrderFinished)),
        ];
        // The first group (device received) starts selected so the editor never opens with no
        // selection.
        _selectedTemplateGroup = TemplateGroups[0];

        // This shows whatever account the session manager already holds, before any browser check
        // runs.
        ApplyAccount(whatsAppSession.Account);
    }

    public IReadOnlyList<HiddenModeOption> HiddenModes { get; } =
    [
        new(WhatsAppHiddenMode.Headless, "متصفح بلا واجهة (موصى به)"),
        new(WhatsAppHiddenMode.OffScreen, "نافذة مخفية خارج الشاشة"),
    ];

    /// <summary>
    /// True only for a non-null array with at least one byte, so an empty picture counts as no
    /// picture.
    /// </summary>
    public bool HasProfilePicture => ProfilePicture is { Length: > 0 };

    public IReadOnlyList<TemplateGroup> TemplateGroups { get; }

    /// <summary>
    /// This is display-only text listing the tokens a template may contain. Nothing in this class
    /// substitutes them.
    /// </summary>
    public string Placeholders =>
        "{CustomerName}  {DeviceName}  {ReceiptNumber}  {RemainingCost}  {FinalCost}  {Cost}  {WarrantyDays}  {Notes}  {TrackingLink}  {Diagnosis}  {Parts}  {AdditionalFault}";

    /// <summary>
    /// Routing through SaveCommand means a hotkey save runs the same validation as the button.
    /// </summary>
    public void SaveFromHotkey() => SaveCommand.Execute(null);

    // --- أزرار الجلسة (المتصفح) ------------------------------------------

    private bool CanUseBrowser() => !IsBusy;

    /// <summary>
    /// The login flow and the status check share RunBrowserAsync. They differ only in the busy text
    /// and the session call.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUseBrowser))]
    private Task OpenForLoginAsync() => RunBrowserAsync(
        "فُتح المتصفح: من هاتفك افتح واتساب ← الأجهزة المرتبطة ← ربط جهاز، ثم امسح الرمز (المهلة 3 دقائق)",
        ct => _whatsAppSession.OpenForLoginAsync(ct));

    [RelayCommand(CanExecute = nameof(CanUseBrowser))]
    private Task CheckStatusAsync() => RunBrowserAsync(
        "جارٍ فحص الجلسة المحفوظة في الخلفية…",
        ct => _whatsAppSession.CheckStatusAsync(ct));

    [RelayCommand(CanExecute = nameof(CanUseBrowser))]
    private async Task SendTestAsync()
    {
        // This sets the same busy flag as RunBrowserAsync, which greys out all browser commands
        // while the send runs.
        IsBusy = true;
        BusyText = "جارٍ إرسال رسالة تجريبية بصمت…";
        try
        {
            await _whatsApp.SendAsync(TestPhone, "رسالة تجريبية من نظام صيانجي");
            // The account is reread after sending, because the send may have changed the session's
            // stored state.
            ApplyAccount(_whatsAppSession.Account);
        }
        finally
        {
            // The finally block clears the busy state whether the send completes or throws.
            IsBusy = false;
            BusyText = null;
        }
    }

    [RelayCommand]
    private void Save()
    {
        // Digits only, checked after trimming: " 966 " passes and is stored as "966", while "+966"
        // or "" is refused.
        if (string.IsNullOrWhiteSpace(CountryCode) || !CountryCode.Trim().All(char.IsDigit))
        {
            _snackbar.Show("مفتاح الدولة أرقام فقط (مثل 966 أو 20)");
            return;
        }
        // Validation stops at the first failure, and nothing is written to the options until every
        // check passes.
        if (ReminderAfterDays < 1)
        {
            _snackbar.Show("مهلة التذكير يوم واحد على الأقل");
            return;
        }
        if (FeedbackAfterHours < 1)
        {
            _snackbar.Show("مهلة طلب التقييم ساعة واحدة على الأقل");
            return;
        }
        // A template whose variants are all empty is refused.
        var emptied = TemplateGroups.FirstOrDefault(g => g.Variants.All(v => string.IsNullOrWhiteSpace(v.Text)));
        // Selecting the offending group moves the editor to the template that needs text before
        // the message names it.
        if (emptied is not null)
        {
            SelectedTemplateGroup = emptied;
            _snackbar.Show($"اكتب صيغة واحدة على الأقل لرسالة «{emptied.Title}»");
            return;
        }
        // The options are changed before the store is called, so a failed save still leaves these
        // values applied for this run.
        _options.DefaultCountryCode = CountryCode.Trim();
        _options.HiddenMode = HiddenMode;
        _options.FallbackToDesktopApp = FallbackToDesktopApp;
        _options.AutoReminderEnabled = AutoReminderEnabled;
        _options.ReminderAfterDays = ReminderAfterDays;
        _options.AutoFeedbackEnabled = AutoFeedbackEnabled;
        _options.FeedbackAfterHours = FeedbackAfterHours;
        foreach (var group in TemplateGroups)
            _options.SetTemplates(group.Kind, group.Variants.Select(v => v.Text));
        try
        {
            _optionsStore.Save(_options);
            _snackbar.Show("تم حفظ إعدادات الواتساب");
        }
        catch (Exception ex)
        {
            // A store failure is reported rather than thrown, and the in-memory options keep the
            // new values.
            _snackbar.Show($"طُبقت الإعدادات لكن تعذر حفظها للتشغيل القادم: {ex.Message}");
        }
    }

    /// <summary>ينفّذ عملية المتصفح ثم يُظهر حالة الحساب المُرتبط.</summary>
    private async Task RunBrowserAsync(string busyText, Func<CancellationToken, Task<WhatsAppAccountInfo>> operation)
    {
        IsBusy = true;
        BusyText = busyText;
        try
        {
            // CancellationToken.None means a started browser operation cannot be cancelled from
            // this view model.
            var account = await operation(CancellationToken.None);
            ApplyAccount(account);
            // When connected, the message shows the account name. Otherwise it shows the status
            // message, or a generic "not connected" text when that is null.
            _snackbar.Show(account.IsConnected ? $"واتساب متصل: {account.Name}" : (account.StatusMessage ?? "واتساب غير متصل"));
        }
        catch (Exception ex)
        {
            // Any exception from the session call becomes a snackbar message, and the previously
            // shown account stays unchanged.
            _snackbar.Show($"تعذر الوصول إلى واتساب ويب: {ex.Message}");
        }
        finally
        {
            IsBusy = false;
            BusyText = null;
        }
    }

    private void ApplyAccount(WhatsAppAccountInfo account)
    {
        IsConnected = account.IsConnected;
        AccountName = account.Name ?? "لا يوجد حساب مرتبط";
        // The phone is hidden when it equals the name, for example when both hold the same number,
        // so it isn't shown twice.
        AccountPhone = account.Phone == account.Name ? null : account.Phone;
        ProfilePicture = account.ProfilePicture;
        StatusMessage = account.StatusMessage;
        // CheckedAt is formatted as day/month/year with 24-hour time. The label is cleared when no
        // check time exists.
        LastCheckedText = account.CheckedAt is { } t ? $"آخر فحص: {t:dd/MM/yyyy HH:mm}" : null;
    }

    // --- حالة الجلسة -------------------------------------------------------

    [ObservableProperty] private bool _isConnected;
    [ObservableProperty] private string? _accountName;
    [ObservableProperty] private string? _accountPhone;

    /// <summary>صورة الملف الشخصي كبايتات.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasProfilePicture))]
    private byte[]? _profilePicture;

    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string? _lastCheckedText;

    /// <summary>
    /// Every change to IsBusy reevaluates CanUseBrowser for the three browser commands. Save is not
    /// gated by it.
    /// </summary>
    [NotifyCanExecuteChangedFor(nameof(OpenForLoginCommand), nameof(CheckStatusCommand), nameof(SendTestCommand))]
    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty] private string? _busyText;

    // --- الاختبار والخيارات والقوالب ------------------------------------

    [ObservableProperty] private string _testPhone = string.Empty;
    [ObservableProperty] private string _countryCode;
    [ObservableProperty] private WhatsAppHiddenMode _hiddenMode;
    [ObservableProperty] private bool _fallbackToDesktopApp;
    [ObservableProperty] private bool _autoReminderEnabled;
    [ObservableProperty] private int _reminderAfterDays;
    [ObservableProperty] private bool _autoFeedbackEnabled;
    [ObservableProperty] private int _feedbackAfterHours;
    /// <summary>
    /// Save sets this to the first group with no non-blank text so the editor switches to it.
    /// </summary>
    [ObservableProperty] private TemplateGroup _selectedTemplateGroup;
}
