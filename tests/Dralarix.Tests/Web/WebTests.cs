using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Security;
using Dralarix.Data;
using Dralarix.Web;
using Microsoft.Extensions.DependencyInjection;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Dralarix.Tests.Web;

/// <summary>
/// The desktop's container as App builds it over a new database, with the LAN site started on it
/// as App and Settings start it (port 5000, reached here on 127.0.0.1).
/// </summary>
public sealed class LanSite : IAsyncLifetime
{
    /// <summary>
    /// The desktop's container stays signed out, so every request must rely on the session cookie
    /// it signs in with.
    /// </summary>
    public ServiceProvider Desktop { get; private set; } = null!;
    /// <summary>
    /// A single server for the whole collection; the busy-port test checks that a second one can't
    /// take port 5000 while this one holds it.
    /// </summary>
    public LanWebServer Server { get; } = new();
    /// <summary>
    /// Kept so the server and the desktop container open the same database.
    /// </summary>
    public string Database { get; } = TestHost.NewDatabase();
    /// <summary>
    /// Filled in only after the commit, when the database has assigned the ids.
    /// </summary>
    public int SupplierId { get; private set; }
    public int ClerkId { get; private set; }

    /// <summary>
    /// Order matters: schema and first admin come first, then the seeded rows, and only then the
    /// server.
    /// </summary>
    public async Task InitializeAsync()
    {
        // userName null leaves the desktop container signed out.
        Desktop = TestHost.Build(Database, userName: null);
        var initializer = Desktop.GetRequiredService<DbInitializer>();
        await initializer.InitializeAsync();
        await initializer.CreateFirstAdminAsync("مركز الاختبار", "المدير", "admin", "secret");
        // Admin, clerk and supplier all get the password "secret", which SignInAsync sends for
        // every user.
        await using (var uow = Desktop.UnitOfWork())
        {
            // A clerk with the default rights: orders yes, inventory and money no.
            var clerk = new AppUser { Name = "موظف", UserName = "clerk", Password = PasswordHasher.Hash("secret") };
            var supplier = new Supplier { SupplierName = "مورد القطع" };
            await uow.Users.AddAsync(clerk);
            await uow.Suppliers.AddAsync(supplier);
            await uow.CommitAsync();
            (ClerkId, SupplierId) = (clerk.Id, supplier.Id);
        }
        // Gets the connection string and the container, so web requests and tests that write
        // through Desktop.UnitOfWork see the same rows.
        await Server.StartAsync(Database, Desktop);
        // Server.Error is the failure message, so a port that is already taken shows why the
        // fixture failed.
        Assert.True(Server.IsRunning, Server.Error);
    }

    /// <summary>
    /// Stops the server before disposing the container it was started on.
    /// </summary>
    public async Task DisposeAsync()
    {
        await Server.DisposeAsync();
        await Desktop.DisposeAsync();
    }

    /// <summary>
    /// UseProxy false keeps loopback calls away from any system proxy. Each client has its own
    /// handler and so its own cookies, which lets an anonymous client, an admin and a clerk run
    /// side by side.
    /// </summary>
    public static HttpClient Client() =>
        new(new HttpClientHandler { UseProxy = false }) { BaseAddress = new Uri("http://127.0.0.1:5000") };

    /// <summary>
    /// Fails the test unless login answers 200. The returned client then carries the session
    /// cookie.
    /// </summary>
    public static async Task<HttpClient> SignInAsync(string userName = "admin")
    {
        var client = Client();
        var response = await client.PostAsJsonAsync("/api/login", new { userName, password = "secret" });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return client;
    }
}

/// <summary>Everything that listens on port 5000 runs one after another.</summary>
[CollectionDefinition("LAN web server", DisableParallelization = true)]
public class LanWebServerCollection : ICollectionFixture<LanSite>;

/// <summary>
/// Joins the collection, so its tests get the shared LanSite and never run alongside another
/// listener on port 5000.
/// </summary>
[Collection("LAN web server")]
public class WebJobTests(LanSite site)
{
    /// <summary>
    /// Reads the body before asserting, so a wrong status shows the server's reply in the failure
    /// message.
    /// </summary>
    private static async Task<JsonElement> JsonAsync(HttpResponseMessage response, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(expected == response.StatusCode, $"{(int)response.StatusCode}: {text}");
        return JsonDocument.Parse(text).RootElement;
    }

    /// <summary>
    /// Labor 25000, deposit 5000 and no discount. lines defaults to an empty array. requestId is
    /// sent as null unless given.
    /// </summary>
    private static async Task<JsonElement> CreateOrderAsync(HttpClient client, string? requestId = null, object[]? lines = null) =>
        await JsonAsync(await client.PostAsJsonAsync("/api/orders", new
        {
            customerName = "علي حسن", customerPhone = "07701234567", deviceName = "Galaxy A52", problem = "الشاشة مكسورة",
            lockType = 1, lockValue = "1234", laborCost = 25000, discount = 0, deposit = 5000, paymentMethod = 0,
            lines = lines ?? [], requestId,
        }));

    [Fact]
    public async Task Sign_in_then_me_answers_the_user_and_sign_out_ends_the_session()
    {
        // `using` disposes the client and its handler, but it doesn't log out.
        using var client = await LanSite.SignInAsync();

        var me = await JsonAsync(await client.GetAsync("/api/me"));
        Assert.Equal("admin", me.GetProperty("userName").GetString());
        Assert.Equal("مركز الاختبار", me.GetProperty("company").GetString());
        Assert.True(me.GetProperty("permissions").GetProperty("CanViewFinancials").GetBoolean());

        // After logout the same cookie no longer gets into /api/me.
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("/api/logout", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/me")).StatusCode);
    }

    [Fact]
    public async Task A_new_order_is_saved_on_an_invoice_and_a_retry_of_the_same_request_saves_nothing_more()
    {
        using var client = await LanSite.SignInAsync();
        // The same requestId is sent twice to act as a retried phone request.
        var requestId = Guid.NewGuid().ToString();

        // The first call has one external line: price 60000, cost 40000.
        var created = await CreateOrderAsync(client, requestId, [new { kind = "external", name = "شاشة", quantity = 1, unitPrice = 60000, unitCost = 40000 }]);
        // The retry sends no lines. Getting the same order and invoice back shows the first save
        // was returned, not changed.
        var retried = await CreateOrderAsync(client, requestId);

        var orderId = created.GetProperty("orderId").GetInt32();
        Assert.Equal(created.GetProperty("invoiceId").GetInt32(), retried.GetProperty("invoiceId").GetInt32());
        Assert.Equal(orderId, retried.GetProperty("orderId").GetInt32());
        var order = (await JsonAsync(await client.GetAsync($"/api/orders/{orderId}"))).GetProperty("order");
        // 85000 is labor 25000 plus the 60000 part. paid 5000 is the deposit. Both are unchanged
        // by the retry.
        Assert.Equal(85000m, order.GetProperty("total").GetDecimal());
        Assert.Equal(5000m, order.GetProperty("paid").GetDecimal());
    }

    [Fact]
    public async Task Orders_are_listed_shown_and_moved_on_but_delivery_stays_at_the_desk()
    {
        using var client = await LanSite.SignInAsync();
        var id = (await CreateOrderAsync(client)).GetProperty("orderId").GetInt32();

        // The search term matches the device name that CreateOrderAsync sends.
        var list = await JsonAsync(await client.GetAsync("/api/orders?search=Galaxy"));
        Assert.Contains(list.EnumerateArray(), o => o.GetProperty("id").GetInt32() == id);
        var order = (await JsonAsync(await client.GetAsync($"/api/orders/{id}"))).GetProperty("order");
        Assert.Equal("علي حسن", order.GetProperty("customerName").GetString());

        // technicalNotes sent here become the notes that the next step adds to.
        var moved = await JsonAsync(await client.PostAsJsonAsync($"/api/orders/{id}/status", new { status = (int)DeviceStatus.InProgress, technicalNotes = "الشاشة تالفة" }));
        Assert.Equal((int)DeviceStatus.InProgress, moved.GetProperty("status").GetInt32());
        // An additional fault sent with an empty notes field is added under the notes already there.
        var fault = await JsonAsync(await client.PostAsJsonAsync($"/api/orders/{id}/status",
            new { status = (int)DeviceStatus.InProgress, technicalNotes = "", additionalFault = "البطارية منتفخة" }));
        // Sending an additional fault moves the order to AwaitingApproval, even though InProgress
        // was asked for.
        Assert.Equal((int)DeviceStatus.AwaitingApproval, fault.GetProperty("status").GetInt32());
        order = (await JsonAsync(await client.GetAsync($"/api/orders/{id}"))).GetProperty("order");
        Assert.Equal("الشاشة تالفة\nعطل إضافي: البطارية منتفخة", order.GetProperty("technicalNotes").GetString());
        // The web side refuses Delivered with 400 and an error message.
        var refused = await JsonAsync(await client.PostAsJsonAsync($"/api/orders/{id}/status", new { status = (int)DeviceStatus.Delivered }),
            HttpStatusCode.BadRequest);
        Assert.Contains("المركز", refused.GetProperty("error").GetString());
    }

    [Fact]
    public async Task A_photo_is_stored_as_a_smaller_jpeg_and_served_back_and_a_file_that_is_no_picture_is_refused()
    {
        using var client = await LanSite.SignInAsync();
        var id = (await CreateOrderAsync(client)).GetProperty("orderId").GetInt32();
        // Text bytes with a file name are refused by content. The same JSON error comes back.
        var text = new MultipartFormDataContent { { new ByteArrayContent("ليست صورة"u8.ToArray()), "files", "notes.txt" } };
        var refused = await JsonAsync(await client.PostAsync($"/api/devices/{id}/images", text), HttpStatusCode.BadRequest);
        Assert.Equal("الملف ليس صورة مدعومة", refused.GetProperty("error").GetString());

        using var png = new MemoryStream();
        // 3200x1600 is twice the size the server is expected to store.
        using (var picture = new Image<Rgba32>(3200, 1600)) picture.SaveAsPng(png);

        var form = new MultipartFormDataContent { { new ByteArrayContent(png.ToArray()), "files", "photo.png" } };
        var added = await JsonAsync(await client.PostAsync($"/api/devices/{id}/images", form));
        // total counts this order's images; the refused upload added none.
        Assert.Equal(1, added.GetProperty("total").GetInt32());

        var url = (await JsonAsync(await client.GetAsync($"/api/devices/{id}/images"))).GetProperty("images")[0].GetProperty("url").GetString();
        var photo = await client.GetAsync(url);
        Assert.Equal("image/jpeg", photo.Content.Headers.ContentType?.MediaType);
        var info = Image.Identify(await photo.Content.ReadAsByteArrayAsync());
        // Stored at half size, 1600x800, so the 2:1 shape of the source is kept.
        Assert.Equal((1600, 800), (info.Width, info.Height));
    }

    [Fact]
    public async Task Inventory_report_supplier_and_technician_routes_answer_for_the_signed_in_user()
    {
        using var client = await LanSite.SignInAsync();

        // id 0 asks for a new item. The response carries the id it was given.
        var item = await JsonAsync(await client.PostAsJsonAsync("/api/inventory", new
        {
            id = 0, itemName = "بطارية iPhone 11", itemType = 0, platform = 2, purchasePrice = 15000, sellingPrice = 25000, quantity = 3, minQuantity = 1,
        }));
        var stock = await JsonAsync(await client.GetAsync("/api/inventory?search=iPhone"));
        Assert.Contains(stock.GetProperty("items").EnumerateArray(), i => i.GetProperty("id").GetInt32() == item.GetProperty("id").GetInt32());

        // The date range is wide enough to take in anything saved during the run. Only the
        // presence of netProfit is checked.
        var report = await JsonAsync(await client.GetAsync("/api/reports/financial?from=2020-01-01&to=2099-12-31"));
        Assert.True(report.TryGetProperty("netProfit", out _));

        // The supplier from the fixture has no purchases, so this payment is its only entry.
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsJsonAsync($"/api/suppliers/{site.SupplierId}/pay", new { amount = 1000 })).StatusCode);
        var statement = await JsonAsync(await client.GetAsync($"/api/suppliers/{site.SupplierId}/statement"));
        // With nothing owed, a 1000 payment leaves the balance at -1000.
        Assert.Equal(-1000m, statement.GetProperty("closingBalance").GetDecimal());
        Assert.Contains((await JsonAsync(await client.GetAsync("/api/suppliers"))).EnumerateArray(), s => s.GetProperty("id").GetInt32() == site.SupplierId);

        // The technician service checks the request's own session, so the admin's payment goes through.
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsJsonAsync($"/api/technicians/{site.ClerkId}/pay", new { amount = 500 })).StatusCode);
        // Only the response shape is checked, because other tests may also add technician
        // payments.
        Assert.Equal(JsonValueKind.Array, (await JsonAsync(await client.GetAsync("/api/technicians"))).ValueKind);
        await JsonAsync(await client.GetAsync($"/api/technicians/{site.ClerkId}/statement"));
    }

    [Fact]
    public async Task The_phone_page_is_served_at_the_root()
    {
        // No sign-in: the page itself needs no session.
        using var client = LanSite.Client();
        var page = await client.GetAsync("/");

        Assert.Equal("text/html", page.Content.Headers.ContentType?.MediaType);
        var html = await page.Content.ReadAsStringAsync();
        Assert.Contains("dir=\"rtl\"", html);
        Assert.Contains("/api/login", html);
    }

    [Fact]
    public async Task Signed_out_is_401_a_missing_permission_403_and_a_deactivated_account_loses_its_cookie()
    {
        // A client with no cookie gets 401 on an API route.
        using var anonymous = LanSite.Client();
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/api/orders")).StatusCode);

        using var clerk = await LanSite.SignInAsync("clerk");
        // The clerk's default rights leave out inventory, so the route answers 403 with an error
        // in the body.
        var denied = await JsonAsync(await clerk.GetAsync("/api/inventory"), HttpStatusCode.Forbidden);
        Assert.Contains("المخزن", denied.GetProperty("error").GetString());
        await JsonAsync(await clerk.GetAsync("/api/orders"));

        await using (var uow = site.Desktop.UnitOfWork())
        {
            // Written through the desktop container, the same database the server reads.
            var user = (await uow.Users.FindTrackedAsync(u => u.UserName == "clerk")).Single();
            user.IsActive = false;
            await uow.CommitAsync();
        }
        // The clerk is made active again even if the assertion fails, because the database is
        // shared with the rest of the collection.
        try
        {
            Assert.Equal(HttpStatusCode.Unauthorized, (await clerk.GetAsync("/api/me")).StatusCode);
        }
        finally
        {
            await using var uow = site.Desktop.UnitOfWork();
            (await uow.Users.FindTrackedAsync(u => u.UserName == "clerk")).Single().IsActive = true;
            await uow.CommitAsync();
        }
    }

    [Fact]
    public async Task A_second_server_on_the_busy_port_reports_why_it_did_not_start()
    {
        // Same database and container as the fixture, so the only difference is the port that is
        // already taken.
        await using var second = new LanWebServer();
        await second.StartAsync(site.Database, site.Desktop);

        // StartAsync doesn't throw here. The failure shows in IsRunning and Error, and the first
        // server keeps running.
        Assert.False(second.IsRunning);
        Assert.False(string.IsNullOrWhiteSpace(second.Error));
        Assert.True(site.Server.IsRunning);
    }
}
