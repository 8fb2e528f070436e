using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Dralarix.Core.Entities;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;
using PuppeteerSharp;

namespace Dralarix.Services.WhatsApp;

/// <summary>
/// Customer messages through the shop's linked WhatsApp Web session: one browser profile in
/// WhatsAppOptions.SessionDirectory, driven with PuppeteerSharp in the Edge or Chrome installed on
/// the machine (DRALARIX_BROWSER overrides the path; nothing is downloaded). Sends run one at a time
/// in the hidden browser (HiddenMode); linking opens a visible window with the QR code.
/// </summary>
public sealed class WhatsAppWebService : IWhatsAppService, IWhatsAppSessionManager, IAsyncDisposable, IDisposable
{
    /// <summary>The WhatsApp Web address; DRALARIX_WHATSAPP_WEB overrides it.</summary>
    public const string WhatsAppWebUrl = "https://web.whatsapp.com/";
    public const string WhatsAppWebUrlVariable = "DRALARIX_WHATSAPP_WEB";
    public const string BrowserPathVariable = "DRALARIX_BROWSER";

    private static readonly TimeSpan LoginTimeout = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan LoadTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(30);

    // The parts of WhatsApp Web that are read and clicked.
    private const string QrCode = "div[data-ref] canvas";
    private const string ChatList = "#pane-side";
    private const string ComposeBox = "footer div[contenteditable=\"true\"]";
    private const string SendButton = "footer [data-icon=\"send\"]";
    private const string SentCount = "() => document.querySelectorAll('#main .message-out').length";
    private const string SendSettled = "n => document.querySelectorAll('#main .message-out').length > n && !document.querySelector('#main [data-icon=\"msg-time\"]')";
    private const string ReadAccount = """
        async () => {
          const phone = JSON.parse(localStorage.getItem('last-wid-md') ?? 'null')?.split(/[:@]/)[0] ?? null;
          const name = localStorage.getItem('me-display-name');
          let picture = null;
          const img = document.querySelector('header img');
          try {
            if (img?.src) {
              const bytes = new Uint8Array(await (await fetch(img.src)).arrayBuffer());
              picture = btoa(Array.from(bytes, b => String.fromCharCode(b)).join(''));
            }
          } catch { }
          return JSON.stringify({ Name: name, Phone: phone, Picture: picture });
        }
        """;

    private sealed record AccountData(string? Name, string? Phone, string? Picture);

    private readonly WhatsAppOptions _options;
    private readonly ICloudTrackingService _tracking;
    private readonly SemaphoreSlim _browserLock = new(1, 1);
    private IBrowser? _browser;
    private WhatsAppHiddenMode? _browserMode;

    public WhatsAppWebService(WhatsAppOptions options, ICloudTrackingService tracking)
    {
        _options = options;
        _tracking = tracking;
    }

    public event EventHandler<WhatsAppSendResult>? MessageProcessed;

    public WhatsAppAccountInfo Account { get; private set; } = WhatsAppAccountInfo.NotLinked;

    private static string WebUrl =>
        Environment.GetEnvironmentVariable(WhatsAppWebUrlVariable) is { Length: > 0 } url ? url.TrimEnd('/') + "/" : WhatsAppWebUrl;

    // ------------------------------------------------------------------
    // Messages.
    // ------------------------------------------------------------------

    /// <summary>
    /// Digits only (Arabic-Indic digits become Latin); a leading 00 is dropped and a local leading 0
    /// becomes DefaultCountryCode: "0770 123 4567" with 964 gives "9647701234567".
    /// </summary>
    public string CleanPhoneNumber(string rawPhone)
    {
        var digits = new StringBuilder();
        foreach (char c in rawPhone ?? string.Empty)
            if (char.IsDigit(c))
                digits.Append((char)('0' + (int)char.GetNumericValue(c)));
        string phone = digits.ToString();
        if (phone.StartsWith("00")) return phone[2..];
        if (phone.StartsWith('0')) return _options.DefaultCountryCode + phone[1..];
        return phone;
    }

    /// <summary>
    /// One of the template's variants at random, filled from the order. {AdditionalFault} stays for
    /// the caller to fill.
    /// </summary>
    public string BuildMessage(WhatsAppTemplate template, DeviceOrder order)
    {
        var variants = _options.GetTemplates(template);
        if (variants.Count == 0) return string.Empty;
        string parts = string.Join("، ", order.Lines.Where(l => !l.IsService).Select(l => l.Description));
        return new StringBuilder(variants[Random.Shared.Next(variants.Count)])
            .Replace("{CustomerName}", order.CustomerName)
            .Replace("{DeviceName}", order.DeviceName)
            .Replace("{ReceiptNumber}", (order.InvoiceId ?? order.Id).ToString(CultureInfo.InvariantCulture))
            .Replace("{RemainingCost}", Money(order.Remaining))
            .Replace("{FinalCost}", Money(order.Total))
            .Replace("{Cost}", Money(order.Total))
            .Replace("{WarrantyDays}", order.WarrantyDays.ToString(CultureInfo.InvariantCulture))
            .Replace("{Notes}", order.Notes)
            .Replace("{Diagnosis}", order.TechnicalNotes ?? order.Problem)
            .Replace("{Parts}", parts)
            .Replace("{TrackingLink}", string.IsNullOrEmpty(order.TrackingId) ? string.Empty : _tracking.GetTrackingUrl(order.TrackingId))
            .ToString();
    }

    /// <summary>Amounts as the receipts print them: 25000 gives "25,000 د.ع".</summary>
    private static string Money(decimal value) => value.ToString("N0", CultureInfo.GetCultureInfo("en-US")) + " د.ع";

    public string BuildSendUri(string cleanPhone, string message, bool useWeb)
        => $"{(useWeb ? WebUrl : "whatsapp://")}send?phone={cleanPhone}&text={Uri.EscapeDataString(message)}";

    public Task<bool> SendTemplateAsync(WhatsAppTemplate template, DeviceOrder order, CancellationToken cancellationToken = default)
        => SendAsync(order.CustomerPhone ?? string.Empty, BuildMessage(template, order), cancellationToken);

    /// <summary>
    /// Opens the chat through the send link in the hidden session and clicks send; true once WhatsApp
    /// Web shows the message as sent. Every outcome raises MessageProcessed. When the send fails and
    /// FallbackToDesktopApp is on, the message is opened in the WhatsApp desktop app instead.
    /// </summary>
    public async Task<bool> SendAsync(string phone, string message, CancellationToken cancellationToken = default)
    {
        string clean = CleanPhoneNumber(phone);
        string? error = null;
        if (clean.Length == 0) error = "لا يوجد رقم هاتف";
        else if (string.IsNullOrWhiteSpace(message)) error = "نص الرسالة فارغ";
        else
        {
            try
            {
                await UseBrowserAsync(_options.HiddenMode, async page =>
                {
                    await page.GoToAsync(BuildSendUri(clean, message, useWeb: true));
                    if (!await WaitLinkedAsync(page, ComposeBox, LoadTimeout))
                    {
                        error = "واتساب ويب غير مرتبط: اربط الحساب من إعدادات الواتساب";
                        return;
                    }
                    int before = await page.EvaluateFunctionAsync<int>(SentCount);
                    await page.ClickAsync(SendButton);
                    await page.WaitForFunctionAsync(SendSettled, new WaitForFunctionOptions { Timeout = (int)SendTimeout.TotalMilliseconds }, before);
                }, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                error = ex is WaitTaskTimeoutException ? "انتهت مهلة الإرسال عبر واتساب ويب" : ex.Message;
            }
        }
        if (error is not null && _options.FallbackToDesktopApp && clean.Length > 0)
        {
            try
            {
                Process.Start(new ProcessStartInfo(BuildSendUri(clean, message, useWeb: false)) { UseShellExecute = true });
                error += " — فُتحت الرسالة في تطبيق واتساب";
            }
            catch (Exception) { /* no desktop app: the error stands as it is */ }
        }
        MessageProcessed?.Invoke(this, new WhatsAppSendResult(clean, error is null, error));
        return error is null;
    }

    // ------------------------------------------------------------------
    // The linked session.
    // ------------------------------------------------------------------

    /// <summary>
    /// Opens WhatsApp Web in a visible window for the phone to scan the QR code, and waits up to
    /// three minutes for the chat list; the window then closes and sends go on hidden.
    /// </summary>
    public async Task<WhatsAppAccountInfo> OpenForLoginAsync(CancellationToken cancellationToken = default)
    {
        await UseBrowserAsync(null, async page =>
        {
            await page.GoToAsync(WebUrl);
            try
            {
                await page.WaitForSelectorAsync(ChatList, new WaitForSelectorOptions { Timeout = (int)LoginTimeout.TotalMilliseconds });
                Account = await ReadAccountAsync(page);
            }
            catch (WaitTaskTimeoutException)
            {
                Account = WhatsAppAccountInfo.NotLinked with { CheckedAt = DateTime.Now, StatusMessage = "انتهت مهلة ربط الجهاز (3 دقائق) دون مسح الرمز" };
            }
        }, cancellationToken);
        return Account;
    }

    /// <summary>Opens the saved session hidden and reads the linked account, or finds none.</summary>
    public async Task<WhatsAppAccountInfo> CheckStatusAsync(CancellationToken cancellationToken = default)
    {
        await UseBrowserAsync(_options.HiddenMode, async page =>
        {
            await page.GoToAsync(WebUrl);
            Account = await WaitLinkedAsync(page, ChatList, LoadTimeout)
                ? await ReadAccountAsync(page)
                : WhatsAppAccountInfo.NotLinked with { CheckedAt = DateTime.Now };
        }, cancellationToken);
        return Account;
    }

    /// <summary>
    /// Waits for <paramref name="linkedSelector"/> or the QR code; false (and Account not linked)
    /// when WhatsApp Web asks for the QR code.
    /// </summary>
    private async Task<bool> WaitLinkedAsync(IPage page, string linkedSelector, TimeSpan timeout)
    {
        await page.WaitForSelectorAsync($"{linkedSelector}, {QrCode}", new WaitForSelectorOptions { Timeout = (int)timeout.TotalMilliseconds });
        if (await page.QuerySelectorAsync(linkedSelector) is not null) return true;
        Account = WhatsAppAccountInfo.NotLinked with { CheckedAt = DateTime.Now };
        return false;
    }

    private static async Task<WhatsAppAccountInfo> ReadAccountAsync(IPage page)
    {
        var data = JsonSerializer.Deserialize<AccountData>(await page.EvaluateFunctionAsync<string>(ReadAccount))!;
        return new WhatsAppAccountInfo(true, data.Name, data.Phone,
            data.Picture is null ? null : Convert.FromBase64String(data.Picture), DateTime.Now, "متصل");
    }

    // ------------------------------------------------------------------
    // The browser: one profile, so one browser at a time.
    // ------------------------------------------------------------------

    /// <summary>
    /// Runs <paramref name="work"/> on the session's page, after any other browser work. A hidden
    /// mode reuses the running hidden browser; null opens a visible window, closed afterwards.
    /// </summary>
    private async Task UseBrowserAsync(WhatsAppHiddenMode? mode, Func<IPage, Task> work, CancellationToken cancellationToken)
    {
        await _browserLock.WaitAsync(cancellationToken);
        try
        {
            if (_browser is not { IsConnected: true } || mode is null || mode != _browserMode)
            {
                await CloseBrowserAsync();
                _browser = await Puppeteer.LaunchAsync(new LaunchOptions
                {
                    ExecutablePath = FindBrowser(),
                    UserDataDir = _options.SessionDirectory,
                    Headless = mode == WhatsAppHiddenMode.Headless,
                    DefaultViewport = null,
                    Args = mode == WhatsAppHiddenMode.OffScreen ? ["--window-position=-32000,-32000"] : [],
                });
                _browserMode = mode;
            }
            var pages = await _browser.PagesAsync();
            var page = pages.Length > 0 ? pages[0] : await _browser.NewPageAsync();
            // WhatsApp Web turns away a browser that calls itself headless.
            await page.SetUserAgentAsync((await _browser.GetUserAgentAsync()).Replace("HeadlessChrome", "Chrome"));
            try { await work(page); }
            finally { if (mode is null) await CloseBrowserAsync(); }
        }
        finally { _browserLock.Release(); }
    }

    private async Task CloseBrowserAsync()
    {
        if (_browser is null) return;
        try { await _browser.CloseAsync(); }
        finally { _browser.Dispose(); _browser = null; }
    }

    /// <summary>DRALARIX_BROWSER, else Edge or Chrome where Windows installs them.</summary>
    private static string FindBrowser()
    {
        if (Environment.GetEnvironmentVariable(BrowserPathVariable) is { Length: > 0 } path) return path;
        string programs = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string programsX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string[] candidates =
        [
            Path.Combine(programsX86, @"Microsoft\Edge\Application\msedge.exe"),
            Path.Combine(programs, @"Microsoft\Edge\Application\msedge.exe"),
            Path.Combine(programs, @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(programsX86, @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(local, @"Google\Chrome\Application\chrome.exe"),
        ];
        return candidates.FirstOrDefault(File.Exists)
            ?? throw new InvalidOperationException("لم يُعثر على متصفح Edge أو Chrome على هذا الجهاز");
    }

    public async ValueTask DisposeAsync()
    {
        await _browserLock.WaitAsync();
        try { await CloseBrowserAsync(); }
        finally { _browserLock.Release(); }
    }

    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();
}
