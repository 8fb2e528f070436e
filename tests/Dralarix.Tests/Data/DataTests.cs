/*
 * Integration tests for the data layer, each on a fresh database from the TestHost helpers. They
 * cover start-up seeding, first-admin creation, settings and the audit log, backup and restore,
 * order search and dashboard counts, hidden deletes, transactions and optimistic concurrency. Each
 * test writes through a service or a unit of work, then reads back through a separate unit of
 * work. DataTestOrders builds orders and saves them in one commit, so their ids follow argument
 * order.
 */
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;
using Dralarix.Core.Security;
using Dralarix.Data;
using Dralarix.Data.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Dralarix.Tests.Data;

/// <summary>Data's jobs through AddDralarixData, each on a database of its own.</summary>
public class DataJobTests
{
    [Fact]
    public async Task Start_up_builds_and_seeds_a_new_database_and_a_second_start_changes_nothing()
    {
        // Both hosts below share this one database, so the second start-up meets data that is
        // already seeded.
        string database = TestHost.NewDatabase();
        await using (var first = TestHost.Build(database))
            await first.GetRequiredService<DbInitializer>().InitializeAsync();

        await using var second = TestHost.Build(database);
        var log = second.GetRequiredService<ILogService>();
        // The log size is taken before the second InitializeAsync, so any entry that call writes
        // shows up as a difference.
        int logged = (await log.GetRecentAsync(1000)).Count;
        await second.GetRequiredService<DbInitializer>().InitializeAsync();

        await using var uow = second.UnitOfWork();
        // Seed counts expected after two start-ups: 71 device models, 2 device types and a single
        // settings row. These mean the second run added no duplicates.
        Assert.Equal(71, (await uow.Repository<DeviceModel>().GetAllAsync()).Count);
        Assert.Equal(2, (await uow.DeviceTypes.GetAllAsync()).Count);
        Assert.Single(await uow.Settings.GetAllAsync());
        Assert.Equal(logged, (await log.GetRecentAsync(1000)).Count);
    }

    [Fact]
    public async Task First_run_creates_the_admin_once_and_names_the_shop()
    {
        await using var services = await TestHost.StartAsync();
        var initializer = services.GetRequiredService<DbInitializer>();
        Assert.False(await initializer.HasUsersAsync());

        // The company and user names are padded, and the asserts expect the company name to be
        // stored trimmed.
        var admin = await initializer.CreateFirstAdminAsync(" مركز النور ", "المدير", " admin ", "secret");

        Assert.True(await initializer.HasUsersAsync());
        // The first user gets admin and user-management rights. The stored password is a hash that
        // PasswordHasher.Verify accepts for the plain text.
        Assert.True(admin.IsAdmin && admin.CanManageUsers);
        Assert.True(PasswordHasher.Verify("secret", admin.Password));
        Assert.Equal("مركز النور", (await services.GetRequiredService<ISettingsService>().GetAsync()).CompanyName);
        // Once any user exists, a second first-admin call is refused.
        await Assert.ThrowsAsync<BusinessRuleException>(() => initializer.CreateFirstAdminAsync("مركز", "مدير", "other", "secret"));
    }

    /// <summary>
    /// Each case breaks one rule: a blank company, an empty display name, a blank user name, or a
    /// three-character password.
    /// </summary>
    [Theory]
    [InlineData(" ", "المدير", "admin", "secret")]
    [InlineData("مركز", "", "admin", "secret")]
    [InlineData("مركز", "المدير", " ", "secret")]
    [InlineData("مركز", "المدير", "admin", "abc")]
    public async Task First_run_refuses_a_blank_field_or_a_short_password(string company, string name, string userName, string password)
    {
        await using var services = TestHost.Build();
        await Assert.ThrowsAsync<BusinessRuleException>(() =>
            services.GetRequiredService<DbInitializer>().CreateFirstAdminAsync(company, name, userName, password));
    }

    [Fact]
    public async Task Settings_are_saved_and_read_and_the_edit_and_events_are_logged()
    {
        await using var services = await TestHost.StartAsync();
        var settingsService = services.GetRequiredService<ISettingsService>();
        var log = services.GetRequiredService<ILogService>();

        var settings = await settingsService.GetAsync();
        settings.CompanyName = "مركز النور";
        settings.ReceiptPaperSize = ReceiptPaperSize.Thermal;
        await settingsService.SaveAsync(settings);
        await log.LogEventAsync("طباعة", "فاتورة 7");

        // forceRefresh asks the service for a fresh read, so the assertion sees what SaveAsync
        // stored.
        var saved = await settingsService.GetAsync(forceRefresh: true);
        Assert.Equal(("مركز النور", ReceiptPaperSize.Thermal), (saved.CompanyName, saved.ReceiptPaperSize));
        // Entries come newest first: the printing event logged last, then the settings edit, whose
        // Changes text includes the new company name.
        var recent = await log.GetRecentAsync(2);
        Assert.Equal((AuditAction.Event, "طباعة", "admin", "فاتورة 7"),
            (recent[0].Action, recent[0].EntityName, recent[0].UserName, recent[0].Changes));
        Assert.Equal((AuditAction.Modified, "الإعدادات", "admin"), (recent[1].Action, recent[1].EntityName, recent[1].UserName));
        Assert.Contains("مركز النور", recent[1].Changes);
    }

    [Fact]
    public async Task Restore_brings_back_the_data_as_it_was_at_the_backup()
    {
        await using var services = await TestHost.StartAsync();
        var settingsService = services.GetRequiredService<ISettingsService>();
        var backup = services.GetRequiredService<IBackupService>();
        // A unique temp path keeps separate runs from sharing a backup file, and the file is
        // deleted at the end.
        string file = Path.Combine(Path.GetTempPath(), $"dralarix-{Guid.NewGuid():N}.bak");

        var settings = await settingsService.GetAsync();
        settings.CompanyName = "قبل النسخ";
        await settingsService.SaveAsync(settings);
        // The backup is taken between the two saves, so restore must bring back the first company
        // name.
        await backup.BackupAsync(file);
        settings.CompanyName = "بعد النسخ";
        await settingsService.SaveAsync(settings);
        await backup.RestoreAsync(file);

        Assert.Equal("قبل النسخ", (await settingsService.GetAsync(forceRefresh: true)).CompanyName);
        File.Delete(file);
    }

    [Fact]
    public async Task Orders_saved_through_the_unit_of_work_are_searched_and_counted()
    {
        await using var services = await TestHost.StartAsync();
        // Saved in one commit, the three orders get ids 1, 2 and 3. The second order carries one
        // payment dated today and one dated yesterday.
        await DataTestOrders.SaveAsync(services,
            DataTestOrders.New("أحمد", "07701234567", DeviceStatus.Inspection),
            DataTestOrders.New("علي", "07709876543", DeviceStatus.Repaired,
                new DevicePayment { Amount = 5000 },
                new DevicePayment { Amount = 2000, PaymentDate = DateTime.Today.AddDays(-1) }),
            DataTestOrders.New("علي", "0780", DeviceStatus.Delivered));

        await using var uow = services.UnitOfWork();
        var found = await uow.Devices.SearchAsync(new DeviceFilter { Search = "علي" });
        // The name search matches orders 2 and 3 with the higher id listed first. Order 2's Paid
        // sums both its payments: 5000 + 2000 = 7000.
        Assert.Equal([3, 2], found.Select(d => d.Id));
        Assert.Equal(7000, found[1].Paid);
        // Only today's payments count as today's income.
        Assert.Equal(new DashboardStats(3, 1, 0, 1, 0, 1, 5000), await uow.Devices.GetDashboardStatsAsync());
    }
}

/// <summary>The rules and error paths the jobs rest on.</summary>
public class DataRuleTests
{
    [Fact]
    public async Task A_deleted_order_is_hidden_keeps_its_number_and_is_logged_as_a_delete()
    {
        await using var services = await TestHost.StartAsync();
        await DataTestOrders.SaveAsync(services, DataTestOrders.New("أحمد", "0770", DeviceStatus.Inspection));
        await using (var uow = services.UnitOfWork())
        {
            // Remove then commit. The checks below expect the row to be hidden, not its id to be
            // freed.
            uow.Devices.Remove((await uow.Devices.GetByIdAsync(1))!);
            await uow.CommitAsync();
        }

        await using var read = services.UnitOfWork();
        Assert.Null(await read.Devices.GetByIdAsync(1));
        Assert.Empty(await read.Devices.SearchAsync(new DeviceFilter()));
        // GetNextIdAsync returns 2, so the hidden order still holds id 1.
        Assert.Equal(2, await read.Devices.GetNextIdAsync());
        var entries = (await services.GetRequiredService<ILogService>().GetRecentAsync(10)).Where(e => e.EntityName == "أمر صيانة");
        // Newest first: the delete entry, then the creation entry, both keyed by id 1.
        Assert.Equal([(AuditAction.Deleted, "1"), (AuditAction.Created, "1")], entries.Select(e => (e.Action, e.EntityKey)));
    }

    [Theory]
    [InlineData("2", new[] { 2 })]          // a short number matches ids only, not phones holding it
    [InlineData("1234", new[] { 1 })]       // a longer one matches inside phones
    [InlineData("9876", new[] { 2 })]
    public async Task Search_by_number_matches_phones_only_from_four_digits(string search, int[] expected)
    {
        await using var services = await TestHost.StartAsync();
        // Ids 1 and 2 with distinct phones give each case a single expected match.
        await DataTestOrders.SaveAsync(services,
            DataTestOrders.New("أحمد", "07701234567", DeviceStatus.Inspection),
            DataTestOrders.New("علي", "07709876543", DeviceStatus.Inspection));

        await using var uow = services.UnitOfWork();
        Assert.Equal(expected, (await uow.Devices.SearchAsync(new DeviceFilter { Search = search })).Select(d => d.Id));
    }

    [Fact]
    public async Task Statuses_and_lock_types_are_stored_as_the_arabic_text_the_upgrade_sql_reads()
    {
        await using var services = await TestHost.StartAsync();
        var order = DataTestOrders.New("أحمد", "0770", DeviceStatus.Delivered);
        order.DeviceLockType = DeviceLockType.Pattern;
        await DataTestOrders.SaveAsync(services, order);

        await using var context = await services.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContextAsync();
        // Raw SQL reads the two stored text columns directly instead of going through the entity
        // mapping, and UNION ALL joins them into one list of strings.
        var stored = await context.Database
            .SqlQueryRaw<string>("SELECT Status_device AS Value FROM devices UNION ALL SELECT device_lock_type FROM devices")
            .ToListAsync();
        // The list is sorted so the check does not depend on the order in which the database
        // returns rows.
        Assert.Equal(["تم التسليم للعميل", "نمط"], stored.Order());
    }

    [Fact]
    public async Task Changes_and_events_with_no_user_signed_in_are_logged_under_the_system()
    {
        // Start-up's own seeding is such a change.
        await using var services = await TestHost.StartAsync(userName: null);
        var log = services.GetRequiredService<ILogService>();
        // The newest entry after start-up is the seeding's Created entry. It is logged under the
        // system name because no user is signed in.
        var seeded = (await log.GetRecentAsync(1))[0];
        Assert.Equal((AuditAction.Created, "النظام"), (seeded.Action, seeded.UserName));

        // An event logged with no user gets the same system name.
        await log.LogEventAsync("تسجيل دخول");
        Assert.Equal("النظام", (await log.GetRecentAsync(1))[0].UserName);
    }

    [Fact]
    public async Task A_failed_transaction_saves_nothing()
    {
        await using var services = await TestHost.StartAsync();
        await using (var uow = services.UnitOfWork())
        {
            await Assert.ThrowsAsync<BusinessRuleException>(() => uow.ExecuteInTransactionAsync(async () =>
            {
                await uow.Suppliers.AddAsync(new Supplier { SupplierName = "مورد" });
                // CommitAsync inside the transaction saves the supplier, but the exception that
                // follows must roll back the whole transaction.
                await uow.CommitAsync();
                throw new BusinessRuleException("توقف");
            }));
        }

        await using var read = services.UnitOfWork();
        // A new unit of work finds no supplier.
        Assert.Empty(await read.Suppliers.GetAllAsync());
    }

    [Fact]
    public async Task A_stock_item_edited_by_two_units_at_once_is_a_concurrency_conflict()
    {
        await using var services = await TestHost.StartAsync();
        await using (var uow = services.UnitOfWork())
        {
            await uow.Inventory.AddAsync(new InventoryItem { ItemCode = "A1", ItemName = "شاشة", Quantity = 5 });
            await uow.CommitAsync();
        }

        // Both units load the item at quantity 5 before either of them commits.
        await using var first = services.UnitOfWork();
        await using var second = services.UnitOfWork();
        (await first.Inventory.GetByIdAsync(1))!.Quantity = 4;
        (await second.Inventory.GetByIdAsync(1))!.Quantity = 3;
        // The first commit wins. The second is still based on the old row, so it must fail with
        // ConcurrencyConflictException rather than overwrite the 4 with 3.
        await first.CommitAsync();
        await Assert.ThrowsAsync<ConcurrencyConflictException>(() => second.CommitAsync());
    }
}

internal static class DataTestOrders
{
    /// <summary>
    /// Builds a minimal order with an iPhone device name, ReceivedAt set to now and any payments
    /// given.
    /// </summary>
    public static DeviceOrder New(string customer, string phone, DeviceStatus status, params DevicePayment[] payments) => new()
    {
        DeviceName = "iPhone 13", CustomerName = customer, CustomerPhone = phone, Status = status,
        ReceivedAt = DateTime.Now, Payments = payments.ToList(),
    };

    /// <summary>
    /// All orders go in through one unit of work and a single commit.
    /// </summary>
    public static async Task SaveAsync(IServiceProvider services, params DeviceOrder[] orders)
    {
        await using var uow = services.UnitOfWork();
        foreach (var order in orders)
            await uow.Devices.AddAsync(order);
        await uow.CommitAsync();
    }
}
