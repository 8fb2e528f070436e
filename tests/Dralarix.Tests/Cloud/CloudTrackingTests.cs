/*
 * Runs cloud tracking end to end: every test starts a service provider through StartAsync with the
 * tracking settings aimed at a CloudServer owned by the test instance, saves DeviceOrder rows
 * through a unit of work, and runs CloudSyncWorker passes. The results are then checked on both
 * sides: the stored order's IsCloudSynced and TrackingId, and what the server recorded
 * (TrackedOrder, TrackedOrderCount). xUnit builds a new instance for each test, so every test gets
 * a server of its own, and Dispose stops it afterwards. StartAsync has to run first, because it
 * saves the settings that the sync pass is given.
 */
using System.Net;
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Interfaces;
using Dralarix.Services.Background;
using Dralarix.Services.Tracking;
using Microsoft.Extensions.DependencyInjection;
using TrackingServer = CloudServer.StandIn.CloudServer;

namespace Dralarix.Tests.Cloud;

/// <summary>Cloud tracking through AddDralarixServices: CloudSyncWorker's passes against the tracking API stand-in.</summary>
public class CloudTrackingTests : IDisposable
{
    /// <summary>
    /// These are the credentials the server is built with; a test passes other values to StartAsync
    /// to act as a client the server should refuse.
    /// </summary>
    private const string ApiKey = "shop-key";
    private const string Secret = "shop-secret";
    /// <summary>
    /// Built per test instance, so record counts from one test never reach another.
    /// </summary>
    private readonly TrackingServer _server = new(ApiKey, Secret);

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task A_new_order_is_sent_by_the_worker_and_keeps_its_tracking_id()
    {
        await using var services = await StartAsync(_server.TrackingApiUrl, ApiKey, Secret);
        int id = await SaveOrderAsync(services);

        // Awaiting a single pass means the assertions below see its results without waiting on a
        // background loop.
        await services.GetRequiredService<CloudSyncWorker>().RunOnceAsync();

        var order = await LoadAsync(services, id);
        Assert.True(order.IsCloudSynced);
        // The server stores every field as a string, so the 150 labor cost set by SaveOrderAsync
        // comes back as "150".
        var record = _server.TrackedOrder(order.TrackingId!);
        Assert.Equal(("أحمد", "iPhone 13", "الشاشة مكسورة", "150"),
            (record!["customer_name"], record["device_model"], record["reported_issue"], record["estimated_cost"]));
    }

    [Fact]
    public async Task A_status_change_is_sent_as_an_update_of_the_same_record()
    {
        await using var services = await StartAsync(_server.TrackingApiUrl, ApiKey, Secret);
        // SyncNewOrderAsync has already run one pass, so the order has a tracking id and the
        // server holds exactly one record.
        var (id, trackingId) = await SyncNewOrderAsync(services);

        // The sync flag is cleared by hand together with the status change, because the change is
        // made straight through the unit of work and not through an order service.
        await ChangeAsync(services, id, o => { o.Status = DeviceStatus.Repaired; o.IsCloudSynced = false; });
        await services.GetRequiredService<CloudSyncWorker>().RunOnceAsync();

        var order = await LoadAsync(services, id);
        Assert.Equal((trackingId, true), (order.TrackingId, order.IsCloudSynced));
        // A count of 1 shows that the pass updated the existing record and did not create a second
        // one.
        Assert.Equal(1, _server.TrackedOrderCount);
        // The server keeps the status as the label text from ToLabel, not as the enum value.
        Assert.Equal(DeviceStatus.Repaired.ToLabel(), _server.TrackedOrder(trackingId)!["status"]);
    }

    [Fact]
    public async Task A_deleted_order_is_cancelled_and_not_sent_again()
    {
        await using var services = await StartAsync(_server.TrackingApiUrl, ApiKey, Secret);
        var (id, trackingId) = await SyncNewOrderAsync(services);

        // As the order service deletes: the order is removed, then its record is cancelled.
        await ChangeAsync(services, id, o => o.IsCloudSynced = false);
        // The removal is committed in its own unit of work before the cancel, so the following
        // pass finds no order to send.
        await using (var uow = services.UnitOfWork())
        {
            uow.Devices.Remove((await uow.Devices.GetByIdAsync(id))!);
            await uow.CommitAsync();
        }
        // True means the server accepted the cancel; the pass after it must not create the record
        // again, which the count of 0 checks.
        Assert.True(await services.GetRequiredService<ICloudTrackingService>().CancelAsync(trackingId));
        await services.GetRequiredService<CloudSyncWorker>().RunOnceAsync();

        Assert.Equal(0, _server.TrackedOrderCount);
    }

    [Fact]
    public async Task A_wrong_secret_is_refused_and_the_order_stays_unsynced()
    {
        await using var services = await StartAsync(_server.TrackingApiUrl, ApiKey, "not-the-secret");
        int id = await SaveOrderAsync(services);

        await services.GetRequiredService<CloudSyncWorker>().RunOnceAsync();

        var order = await LoadAsync(services, id);
        // With the wrong secret, neither the sync flag nor the tracking id is set, and the server
        // stores nothing.
        Assert.Equal((false, null), (order.IsCloudSynced, order.TrackingId));
        Assert.Equal(0, _server.TrackedOrderCount);
    }

    [Fact]
    public async Task A_record_the_server_lost_is_created_again_only_for_a_recent_order()
    {
        await using var services = await StartAsync(_server.TrackingApiUrl, ApiKey, Secret);
        // A tracking id that the server never issued makes this look like a record the server
        // lost.
        int recent = await SaveOrderAsync(services, trackingId: "GONE1");
        // This order is dated 40 days back, so it counts as old.
        int old = await SaveOrderAsync(services, trackingId: "GONE2", receivedAt: DateTime.Now.AddDays(-40));

        // The pass finds both ids unknown to the server. Only the recent order gets a new record,
        // so its TrackingId is read back and not assumed to still be GONE1. The old order keeps
        // GONE2 and stays unsynced.
        await services.GetRequiredService<CloudSyncWorker>().RunOnceAsync();

        var created = await LoadAsync(services, recent);
        Assert.True(created.IsCloudSynced);
        Assert.NotNull(_server.TrackedOrder(created.TrackingId!));
        var kept = await LoadAsync(services, old);
        Assert.Equal(("GONE2", false), (kept.TrackingId, kept.IsCloudSynced));
    }

    [Fact]
    public async Task An_unreachable_server_or_a_blank_key_leaves_the_orders_unsynced()
    {
        // A server that is disposed before it is used leaves a URL that nothing answers.
        var stopped = new TrackingServer(ApiKey, Secret);
        stopped.Dispose();
        await using var down = await StartAsync(stopped.TrackingApiUrl, ApiKey, Secret);
        int id = await SaveOrderAsync(down);
        await down.GetRequiredService<CloudSyncWorker>().RunOnceAsync();
        Assert.False((await LoadAsync(down, id)).IsCloudSynced);

        // A key made only of whitespace. The count of 0 below on the live server shows that this
        // provider sent nothing.
        await using var disabled = await StartAsync(_server.TrackingApiUrl, " ", Secret);
        id = await SaveOrderAsync(disabled);
        await disabled.GetRequiredService<CloudSyncWorker>().RunOnceAsync();
        Assert.False((await LoadAsync(disabled, id)).IsCloudSynced);
        Assert.Equal(0, _server.TrackedOrderCount);
    }

    [Fact]
    public async Task A_requested_order_behind_a_full_batch_of_newer_pending_orders_is_synced_and_gets_its_tracking_id()
    {
        await using var services = await StartAsync(_server.TrackingApiUrl, ApiKey, Secret);
        int id = await SaveOrderAsync(services);
        // Fifty more pending orders are saved after the requested one, so it is the oldest of 51
        // pending orders.
        for (int i = 0; i < 50; i++) await SaveOrderAsync(services);

        var trackingIds = await services.GetRequiredService<ICloudTrackingService>().SyncDevicesAsync([id]);

        var order = await LoadAsync(services, id);
        // The result holds exactly one entry, which maps the requested id to the tracking id that
        // was stored on the order.
        Assert.Equal([(id, order.TrackingId!)], trackingIds.Select(t => (t.Key, t.Value)));
        Assert.True(order.IsCloudSynced);
    }

    [Fact]
    public async Task A_record_created_before_its_status_update_failed_is_updated_on_the_next_pass_not_created_again()
    {
        await using var services = await StartAsync(_server.TrackingApiUrl, ApiKey, Secret);
        int id = await SaveOrderAsync(services);
        // The status changes before any sync, and the sync flag is left alone.
        await ChangeAsync(services, id, o => o.Status = DeviceStatus.Repaired);
        // This is a second CloudTrackingService that shares the provider's settings and
        // unit-of-work factory, so it writes to the same database, but its HttpClient fails every
        // status update.
        var statusDown = new CloudTrackingService(new HttpClient(new StatusUpdateDown()),
            services.GetRequiredService<ISettingsService>(), services.GetRequiredService<Func<IUnitOfWork>>());

        // Only status updates are failed, so the pass can still create the record, and it reports
        // 0 orders synced. The regular worker pass after it must reuse that record: the count
        // stays 1 and the status becomes Repaired.
        Assert.Equal(0, await statusDown.SyncPendingAsync());
        await services.GetRequiredService<CloudSyncWorker>().RunOnceAsync();

        var order = await LoadAsync(services, id);
        Assert.Equal((1, true), (_server.TrackedOrderCount, order.IsCloudSynced));
        Assert.Equal(DeviceStatus.Repaired.ToLabel(), _server.TrackedOrder(order.TrackingId!)!["status"]);
    }

    /// <summary>The tracking API as reached while its status updates fail with a server error.</summary>
    private sealed class StatusUpdateDown() : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// The filter matches action=update_status in the query string and answers it with 503;
        /// every other request goes on through a real HttpClientHandler to the server.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            request.RequestUri!.Query.Contains("action=update_status")
                ? Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable))
                : base.SendAsync(request, cancellationToken);
    }

    /// <summary>
    /// Loads the settings, overwrites the three tracking values and saves them before returning, so
    /// they are stored before any sync pass runs.
    /// </summary>
    private static async Task<ServiceProvider> StartAsync(string apiUrl, string apiKey, string secretKey)
    {
        var services = await TestHost.StartAsync();
        var settingsService = services.GetRequiredService<ISettingsService>();
        var settings = await settingsService.GetAsync();
        (settings.TrackingApiUrl, settings.TrackingApiKey, settings.TrackingSecretKey) = (apiUrl, apiKey, secretKey);
        await settingsService.SaveAsync(settings);
        return services;
    }

    /// <summary>
    /// Saves one order with fixed test values. trackingId lets a test plant an id the server does
    /// not know, and receivedAt lets a test backdate the order.
    /// </summary>
    private static async Task<int> SaveOrderAsync(IServiceProvider services, string? trackingId = null, DateTime? receivedAt = null)
    {
        var order = new DeviceOrder
        {
            DeviceName = "iPhone 13", CustomerName = "أحمد", CustomerPhone = "0501234567", Problem = "الشاشة مكسورة",
            LaborCost = 150, ReceivedAt = receivedAt ?? DateTime.Now, CreatedBy = "admin", TrackingId = trackingId
        };
        order.Recalculate();
        await using var uow = services.UnitOfWork();
        await uow.Devices.AddAsync(order);
        await uow.CommitAsync();
        // The Id is read after the commit, once the database has assigned it.
        return order.Id;
    }

    private static async Task<(int id, string trackingId)> SyncNewOrderAsync(IServiceProvider services)
    {
        int id = await SaveOrderAsync(services);
        await services.GetRequiredService<CloudSyncWorker>().RunOnceAsync();
        return (id, (await LoadAsync(services, id)).TrackingId!);
    }

    /// <summary>
    /// FindTrackedAsync returns a tracked entity, so the change is saved on commit; Single throws
    /// unless exactly one order has this id.
    /// </summary>
    private static async Task ChangeAsync(IServiceProvider services, int id, Action<DeviceOrder> change)
    {
        await using var uow = services.UnitOfWork();
        var order = (await uow.Devices.FindTrackedAsync(d => d.Id == id)).Single();
        change(order);
        await uow.CommitAsync();
    }

    /// <summary>
    /// Each load uses a fresh unit of work, so it reads committed rows and not an entity cached by
    /// an earlier step.
    /// </summary>
    private static async Task<DeviceOrder> LoadAsync(IServiceProvider services, int id)
    {
        await using var uow = services.UnitOfWork();
        return (await uow.Devices.GetByIdAsync(id))!;
    }
}
