/*
 * Drives the WhatsApp services against a WhatsAppWebStandIn run in a chromium script from the
 * repository's stubs folder. WhatsAppFixture points the program's config folder, browser path and
 * web address at this run through environment variables. It then starts the services, and links
 * the session by scanning the QR code over and over until login finishes. The tests share the
 * fixture's options object and browser session. Several tests link again or unlink, and they
 * change templates on the shared options before sending. Sends are checked through the Sent list
 * of WhatsAppWebStandIn, the MessageProcessed and worker events, and the timestamps saved on the
 * orders.
 */
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;
using Dralarix.Services.Background;
using Dralarix.Services.WhatsApp;
using Microsoft.Extensions.DependencyInjection;
using WhatsAppWeb.StandIn;

namespace Dralarix.Tests.WhatsApp;

/// <summary>
/// The program's services (TestHost) on the WhatsApp Web stand-in, in Debian's chromium
/// (stubs/Chromium); the tests of one class share its browser session and run one at a time.
/// </summary>
public sealed class WhatsAppFixture : IAsyncLifetime
{
    /// <summary>
    /// Bytes that the scan reports as the profile picture. The linking test expects the account to
    /// carry them back unchanged.
    /// </summary>
    public static readonly byte[] Picture = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];

    /// <summary>
    /// One new temporary folder for each fixture. It is deleted with everything in it on dispose.
    /// </summary>
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("dralarix-whatsapp");

    public WhatsAppWebStandIn Web { get; } = new();
    public ServiceProvider Services { get; private set; } = null!;

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public async Task InitializeAsync()
    {
        // Walks up from the test output folder until it reaches the directory that holds
        // stubs/Chromium/chromium.
        string repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "stubs", "Chromium", "chromium"))) repo = Path.GetDirectoryName(repo)!;
        // The program's local files (the options and the browser profile) go to this run's own folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _folder.FullName);
        // These variables are set before TestHost.StartAsync, so they are in place when the
        // services are built and started.
        Environment.SetEnvironmentVariable(WhatsAppWebService.BrowserPathVariable, Path.Combine(repo, "stubs", "Chromium", "chromium"));
        Environment.SetEnvironmentVariable(WhatsAppWebService.WhatsAppWebUrlVariable, Web.Url);
        // Signed in as admin on a new, initialized database.
        Services = await TestHost.StartAsync();
        var options = Get<WhatsAppOptions>();
        // 964 is the prefix that the cleaned numbers in these tests expect. Turning off the
        // desktop-app fallback makes failures show up as results.
        options.DefaultCountryCode = "964";
        options.FallbackToDesktopApp = false;
    }

    /// <summary>Links as the settings page does: the login window opens and the phone scans its QR code.</summary>
    public async Task<WhatsAppAccountInfo?> LinkAsync()
    {
        // Not awaited yet: the login runs while the loop below plays the phone.
        var login = Get<IWhatsAppSessionManager>().OpenForLoginAsync();
        // The phone scans whatever QR code is on screen until the window sees the link.
        while (!login.IsCompleted)
        {
            Web.Scan("محل النور", "9647701112233", Picture);
            await Task.Delay(100);
        }
        // Returns the account that the login window read after the link.
        return await login;
    }

    public async Task DisposeAsync()
    {
        // Services are disposed before the web object that their browser talks to.
        await Services.DisposeAsync();
        Web.Dispose();
        _folder.Delete(recursive: true);
    }
}

/// <summary>
/// A class fixture: one browser session for all these tests, which may leave it linked or unlinked.
/// Each test that sends links first.
/// </summary>
public class WhatsAppTests(WhatsAppFixture fx) : IClassFixture<WhatsAppFixture>
{
    private readonly IWhatsAppService _whatsApp = fx.Get<IWhatsAppService>();
    private readonly WhatsAppOptions _options = fx.Get<WhatsAppOptions>();

    [Fact]
    public async Task A_template_message_reaches_the_chat_at_the_cleaned_number_and_fails_once_unlinked()
    {
        await fx.LinkAsync();
        _options.SetTemplates(WhatsAppTemplate.DeviceReceived, ["مرحباً {CustomerName}،\nاستلمنا {DeviceName} بإيصال {ReceiptNumber}"]);
        var order = new DeviceOrder { Id = 41, DeviceName = "iPhone 13", CustomerName = "علي", CustomerPhone = "0770 123 4567" };
        var results = new List<WhatsAppSendResult>();
        // Handlers added to the shared service stay for later tests. results is local, so only
        // this test's sends are read from it.
        _whatsApp.MessageProcessed += (_, result) => results.Add(result);
        // Sent holds the whole class's history, so only messages after this count are checked.
        int before = fx.Web.Sent.Count;

        Assert.True(await _whatsApp.SendTemplateAsync(WhatsAppTemplate.DeviceReceived, order));
        // The second send happens after unlinking and must fail without adding to Sent.
        fx.Web.Unlink();
        Assert.False(await _whatsApp.SendTemplateAsync(WhatsAppTemplate.DeviceReceived, order));

        // "0770 123 4567" becomes 9647701234567: the spaces and leading zero are dropped and 964
        // is added. ReceiptNumber is Id 41, because there is no invoice.
        Assert.Equal(new SentMessage("9647701112233", "9647701234567", "مرحباً علي،\nاستلمنا iPhone 13 بإيصال 41"), Assert.Single(fx.Web.Sent.Skip(before)));
        Assert.Equal(new WhatsAppSendResult("9647701234567", true), results[0]);
        Assert.False(results[1].Success);
        Assert.Contains("غير مرتبط", results[1].Error);
        // After the failed send, the session manager no longer reports the account as connected.
        Assert.False(fx.Get<IWhatsAppSessionManager>().Account!.IsConnected);
    }

    [Fact]
    public async Task Linking_reads_the_account_and_a_later_check_finds_the_saved_session()
    {
        // Starts unlinked no matter what an earlier test left behind.
        fx.Web.Unlink();
        var session = fx.Get<IWhatsAppSessionManager>();
        // The status check must report not connected before linking.
        Assert.False((await session.CheckStatusAsync())!.IsConnected);

        var linked = await fx.LinkAsync();
        var checkedLater = await session.CheckStatusAsync();

        foreach (var account in new[] { linked, checkedLater, session.Account })
        {
            Assert.True(account!.IsConnected);
            Assert.Equal(("محل النور", "9647701112233"), (account.Name, account.Phone));
            Assert.Equal(WhatsAppFixture.Picture, account.ProfilePicture);
        }
    }

    [Fact]
    public async Task Options_saved_are_the_options_of_the_next_start()
    {
        // A second container with its own new database and a signed-in admin. Options are saved to
        // the run's config folder, not to the database.
        await using (var first = TestHost.Build())
        {
            var options = first.GetRequiredService<WhatsAppOptions>();
            options.DefaultCountryCode = "20";
            options.HiddenMode = WhatsAppHiddenMode.OffScreen;
            options.AutoFeedbackEnabled = false;
            options.ReminderAfterDays = 5;
            options.SetTemplates(WhatsAppTemplate.Feedback, ["شكراً {CustomerName}"]);
            // Saved on purpose, before this container is disposed.
            first.GetRequiredService<IWhatsAppOptionsStore>().Save(options);
        }

        // A new container loads the options saved by the first.
        await using var next = TestHost.Build();
        var loaded = next.GetRequiredService<WhatsAppOptions>();
        Assert.Equal(("20", WhatsAppHiddenMode.OffScreen, false, 5), (loaded.DefaultCountryCode, loaded.HiddenMode, loaded.AutoFeedbackEnabled, loaded.ReminderAfterDays));
        Assert.Equal(["شكراً {CustomerName}"], loaded.GetTemplates(WhatsAppTemplate.Feedback));
        // PickupReminder was never set in the first container, so its three templates come from
        // the defaults.
        Assert.Equal(3, loaded.GetTemplates(WhatsAppTemplate.PickupReminder).Count);
        // Both containers read the same config folder, so they find the same session directory.
        Assert.Equal(_options.SessionDirectory, loaded.SessionDirectory);
        Assert.False(string.IsNullOrWhiteSpace(loaded.SessionDirectory));
    }

    [Fact]
    public async Task Due_orders_get_one_reminder_or_feedback_request_and_none_while_disabled()
    {
        await fx.LinkAsync();
        _options.SetTemplates(WhatsAppTemplate.PickupReminder, ["تذكير {ReceiptNumber}"]);
        _options.SetTemplates(WhatsAppTemplate.Feedback, ["تقييم {ReceiptNumber}"]);
        _options.ReminderAfterDays = 3;
        _options.FeedbackAfterHours = 24;
        var now = DateTime.Now;
        // With reminders after 3 days and feedback after 24 hours: A (repaired 4 days ago) and C
        // (delivered 30 hours ago) are due. B and D are too recent. E is overdue but has no phone.
        DeviceOrder[] orders =
        [
            new() { DeviceName = "A", CustomerPhone = "07700000001", Status = DeviceStatus.Repaired, RepairedAt = now.AddDays(-4) },
            new() { DeviceName = "B", CustomerPhone = "07700000002", Status = DeviceStatus.Repaired, RepairedAt = now.AddDays(-1) },
            new() { DeviceName = "C", CustomerPhone = "07700000003", Status = DeviceStatus.Delivered, DeliveredAt = now.AddHours(-30) },
            new() { DeviceName = "D", CustomerPhone = "07700000004", Status = DeviceStatus.Delivered, DeliveredAt = now.AddHours(-2) },
            new() { DeviceName = "E", CustomerPhone = null, Status = DeviceStatus.Repaired, RepairedAt = now.AddDays(-5) },
        ];
        // Saved through the fixture's database so that the worker can find them.
        await using (var uow = fx.Services.UnitOfWork())
        {
            foreach (var order in orders) await uow.Devices.AddAsync(order);
            await uow.CommitAsync();
        }
        var worker = fx.Get<PickupReminderWorker>();
        var events = new List<string>();
        worker.ReminderSent += (_, order) => events.Add("reminder " + order.DeviceName);
        worker.FeedbackSent += (_, order) => events.Add("feedback " + order.DeviceName);
        int before = fx.Web.Sent.Count;

        // A run with both switches off must send nothing and mark nothing.
        _options.AutoReminderEnabled = _options.AutoFeedbackEnabled = false;
        await worker.RunOnceAsync();
        _options.AutoReminderEnabled = _options.AutoFeedbackEnabled = true;
        // The second run sends A's reminder and C's feedback and stamps them. The third run finds
        // nothing left to send.
        await worker.RunOnceAsync();
        await worker.RunOnceAsync();

        // Reminders are sent before feedback within a run, and each goes out only once.
        Assert.Equal(["reminder A", "feedback C"], events);
        Assert.Equal([("9647700000001", $"تذكير {orders[0].Id}"), ("9647700000003", $"تقييم {orders[2].Id}")],
            fx.Web.Sent.Skip(before).Select(m => (m.Phone, m.Text)));
        await using var check = fx.Services.UnitOfWork();
        var stored = (await check.Devices.GetAllAsync()).ToDictionary(o => o.DeviceName);
        // Only orders that were actually sent get a timestamp. E is skipped without one.
        Assert.Equal([true, false, false, false, false], orders.Select(o => stored[o.DeviceName].ReminderSentAt is not null));
        Assert.Equal([false, false, true, false, false], orders.Select(o => stored[o.DeviceName].FeedbackSentAt is not null));
    }

    /// <summary>
    /// Non-digits are dropped, a leading 0, + or 00 is replaced by 964, and Arabic-Indic digits are
    /// read as digits. Input with no digits cleans to an empty string.
    /// </summary>
    [Theory]
    [InlineData("0770 123-4567", "9647701234567")]
    [InlineData("+964 (770) 123 4567", "9647701234567")]
    [InlineData("00964 770 123 4567", "9647701234567")]
    [InlineData("٠٧٧٠١٢٣٤٥٦٧", "9647701234567")]
    [InlineData(" - ", "")]
    public void Phone_numbers_are_cleaned_to_international_digits(string raw, string clean)
        => Assert.Equal(clean, _whatsApp.CleanPhoneNumber(raw));

    [Fact]
    public void Messages_fill_every_placeholder_from_the_order_and_links_carry_the_text()
    {
        // The single template uses every placeholder that BuildMessage fills, plus
        // {AdditionalFault}.
        _options.SetTemplates(WhatsAppTemplate.ApprovalRequest,
            ["{CustomerName}|{DeviceName}|{ReceiptNumber}|{RemainingCost}|{FinalCost}|{Cost}|{WarrantyDays}|{Notes}|{Diagnosis}|{Parts}|{TrackingLink}|{AdditionalFault}"]);
        var order = new DeviceOrder
        {
            Id = 7, InvoiceId = 1200, DeviceName = "S22", CustomerName = "سارة", Total = 45000, Remaining = 25000,
            WarrantyDays = 30, Notes = "بلا علبة", Problem = "لا يشحن", TrackingId = "AB12",
            Lines = { new() { Description = "شاشة" }, new() { Description = "أجور", IsService = true }, new() { Description = "بطارية" } },
        };
        // The expected {TrackingLink} comes from the same service that builds it.
        string link = fx.Get<ICloudTrackingService>().GetTrackingUrl("AB12");

        // ReceiptNumber uses InvoiceId 1200. Remaining and Total are formatted with thousands
        // separators and a currency suffix, and Total fills both FinalCost and Cost. Diagnosis
        // falls back to Problem. Parts leaves out service lines. {AdditionalFault} stays as
        // literal text.
        Assert.Equal($"سارة|S22|1200|25,000 د.ع|45,000 د.ع|45,000 د.ع|30|بلا علبة|لا يشحن|شاشة، بطارية|{link}|{{AdditionalFault}}",
            _whatsApp.BuildMessage(WhatsAppTemplate.ApprovalRequest, order));
        (order.InvoiceId, order.TrackingId, order.TechnicalNotes) = (null, null, "تلف منفذ الشحن");
        // With no invoice, ReceiptNumber falls back to Id 7.
        Assert.StartsWith("سارة|S22|7|", _whatsApp.BuildMessage(WhatsAppTemplate.ApprovalRequest, order));
        // TechnicalNotes now fills Diagnosis. The tracking link is empty when there is no
        // TrackingId.
        Assert.EndsWith("|تلف منفذ الشحن|شاشة، بطارية||{AdditionalFault}", _whatsApp.BuildMessage(WhatsAppTemplate.ApprovalRequest, order));

        // The text is URL-escaped, so " & " stays inside the text parameter. useWeb picks the web
        // address or the whatsapp: scheme.
        Assert.Equal(fx.Web.Url + "send?phone=9647701234567&text=%D8%A3%20%26%20b", _whatsApp.BuildSendUri("9647701234567", "أ & b", useWeb: true));
        Assert.Equal("whatsapp://send?phone=9647701234567&text=%D8%A3%20%26%20b", _whatsApp.BuildSendUri("9647701234567", "أ & b", useWeb: false));
    }

    [Fact]
    public async Task A_send_with_no_number_or_no_text_fails_and_is_reported()
    {
        // An empty template list gives no message text.
        _options.SetTemplates(WhatsAppTemplate.RepairFailed, []);
        var results = new List<WhatsAppSendResult>();
        _whatsApp.MessageProcessed += (_, result) => results.Add(result);

        Assert.False(await _whatsApp.SendAsync(" ", "نص"));
        // "0770" still cleans to a number, 964770. The send fails on the missing text instead.
        Assert.False(await _whatsApp.SendTemplateAsync(WhatsAppTemplate.RepairFailed, new DeviceOrder { DeviceName = "X", CustomerPhone = "0770" }));

        // A blank number is reported with an empty phone. Both failures are raised through
        // MessageProcessed, each with an error.
        Assert.Equal([("", false), ("964770", false)], results.Select(r => (r.Phone, r.Success)));
        Assert.All(results, r => Assert.False(string.IsNullOrEmpty(r.Error)));
    }
}
