/*
 * Brings a SQL Server database up to the schema and starting data the application expects, and
 * creates the first administrator. InitializeAsync creates the database when it is missing and
 * runs UpgradeSchemaAsync. That method replays a fixed list of guarded T-SQL statements, then a
 * payment backfill and a customer backfill. InitializeAsync then seeds device models, device types
 * and a settings row into whichever of those tables is still empty. CreateFirstAdminAsync works
 * only while no user exists, and it should follow InitializeAsync because it writes the company
 * name only into a settings row that already exists. Each public method opens its own context from
 * the injected factory, and the only state kept between calls is the initialized flag.
 */
using Microsoft.EntityFrameworkCore;
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Models;
using Dralarix.Core.Security;
using Dralarix.Data.Context;

namespace Dralarix.Data;

public class DbInitializer
{
    /// <summary>
    /// Minimum character count for the first admin's password. It is checked against the raw,
    /// untrimmed input and is also interpolated into the rejection message, so the text matches the
    /// rule.
    /// </summary>
    private const int MinPasswordLength = 4;

    /// <summary>
    /// Set only after InitializeAsync has saved its seed data, so a call that throws leaves it
    /// false and the next call repeats the whole sequence. It belongs to the instance, so a new
    /// DbInitializer runs everything again, and the guarded SQL and empty-table checks skip work
    /// already done.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// Each public method creates its own context from this factory and disposes it before
    /// returning, so no change tracker is shared between calls.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _contextFactory;

    /// <summary>
    /// Names added to DeviceTypes only when that table holds no rows at all. A database that
    /// already has any type keeps its own list, and a name added here never reaches it.
    /// </summary>
    private static readonly string[] DefaultDeviceTypes =
    [
        "هواتف ذكية",
        "آيباد وتابلت"
    ];

    /// <summary>
    /// Types retired because Dralarix serves only phone repair. They are removed
    /// only when no device references them.
    /// </summary>
    public static readonly IReadOnlyList<string> RetiredDeviceTypes = ["حاسوب محمول", "شاشات", "أجهزة منزلية"];

    /// <summary>
    /// Constructs a DbInitializer for initializing or provisioning the application database using the provided context factory.
    /// </summary>
    public DbInitializer(IDbContextFactory<AppDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// T-SQL run in array order on every initialization. Each entry first checks COL_LENGTH,
    /// OBJECT_ID, sys.columns or an AppliedFixes row, so a statement whose change is already
    /// present does nothing and the whole list can be replayed on any database. NOT NULL columns
    /// are added with a named DEFAULT, which fills existing rows and lets later inserts that omit
    /// the column succeed. The legacy-payment insert relies on this for IsDeleted and
    /// PaymentMethod. Later entries depend on earlier ones: Customers before devices.customer_id,
    /// ShiftClosings before ShopExpenses, AppliedFixes before each one-shot repair.
    /// </summary>
    private static readonly string[] SchemaUpgrades =
    [
        "IF COL_LENGTH('devices', 'is_deleted') IS NULL " +
        "ALTER TABLE devices ADD is_deleted bit NOT NULL CONSTRAINT DF_devices_is_deleted DEFAULT 0",

        "IF COL_LENGTH('devices', 'deleted_at') IS NULL " +
        "ALTER TABLE devices ADD deleted_at datetime NULL",

        "IF COL_LENGTH('devices', 'deleted_by') IS NULL " +
        "ALTER TABLE devices ADD deleted_by nvarchar(100) NULL",

        "IF COL_LENGTH('devices', 'discount') IS NULL " +
        "ALTER TABLE devices ADD discount decimal(18,2) NOT NULL CONSTRAINT DF_devices_discount DEFAULT 0",

        "IF COL_LENGTH('DevicePayments', 'IsDeleted') IS NULL " +
        "ALTER TABLE DevicePayments ADD IsDeleted bit NOT NULL CONSTRAINT DF_DevicePayments_IsDeleted DEFAULT 0",

        "IF COL_LENGTH('DevicePayments', 'DeletedAt') IS NULL " +
        "ALTER TABLE DevicePayments ADD DeletedAt datetime NULL",

        // Concurrency guard for store stock.
        "IF COL_LENGTH('Store', 'RowVersion') IS NULL " +
        "ALTER TABLE Store ADD RowVersion rowversion",

        // Tables absent only on databases that predate this build.
        "IF OBJECT_ID('AuditLogs', 'U') IS NULL " +
        "CREATE TABLE AuditLogs (" +
        "Id int IDENTITY(1,1) NOT NULL PRIMARY KEY, Timestamp datetime NOT NULL, " +
        "UserName nvarchar(100) NULL, Action nvarchar(50) NOT NULL, EntityName nvarchar(100) NOT NULL, " +
        "EntityKey nvarchar(100) NULL, Changes nvarchar(max) NULL)",

        "IF OBJECT_ID('DeviceImages', 'U') IS NULL " +
        "CREATE TABLE DeviceImages (" +
        "Id int IDENTITY(1,1) NOT NULL PRIMARY KEY, " +
        "DeviceId int NOT NULL REFERENCES devices(id), " +
        "Content varbinary(max) NOT NULL, CreatedAt datetime NOT NULL)",

        "IF COL_LENGTH('Store', 'Platform') IS NULL " +
        "ALTER TABLE Store ADD Platform nvarchar(50) NOT NULL CONSTRAINT DF_Store_Platform DEFAULT N'عام'",

        "IF COL_LENGTH('Services', 'Platform') IS NULL " +
        "ALTER TABLE Services ADD Platform nvarchar(50) NOT NULL CONSTRAINT DF_Services_Platform DEFAULT N'عام'",

        "IF OBJECT_ID('Customers', 'U') IS NULL " +
        "CREATE TABLE Customers (" +
        "Id int IDENTITY(1,1) NOT NULL PRIMARY KEY, Name nvarchar(150) NOT NULL, " +
        "Phone nvarchar(50) NOT NULL, Notes nvarchar(max) NULL, CreatedAt datetime NOT NULL)",

        "IF COL_LENGTH('devices', 'customer_id') IS NULL " +
        "ALTER TABLE devices ADD customer_id int NULL REFERENCES Customers(Id) ON DELETE SET NULL",

        "IF COL_LENGTH('devices', 'repaired_at') IS NULL " +
        "ALTER TABLE devices ADD repaired_at datetime NULL",

        "IF COL_LENGTH('devices', 'reminder_sent_at') IS NULL " +
        "ALTER TABLE devices ADD reminder_sent_at datetime NULL",

        "IF OBJECT_ID('ServiceInvoices', 'U') IS NULL " +
        "CREATE TABLE ServiceInvoices (" +
        "Id int IDENTITY(1,1) NOT NULL PRIMARY KEY, " +
        "CustomerId int NULL REFERENCES Customers(Id) ON DELETE SET NULL, " +
        "CustomerName nvarchar(150) NOT NULL, CustomerPhone nvarchar(50) NOT NULL, " +
        "CreatedAt datetime NOT NULL, CreatedBy nvarchar(100) NULL)",

        "IF COL_LENGTH('devices', 'invoice_id') IS NULL " +
        "ALTER TABLE devices ADD invoice_id int NULL REFERENCES ServiceInvoices(Id)",

        // Sales lines and purchase orders.
        "IF OBJECT_ID('DeviceOrderLines', 'U') IS NULL " +
        "CREATE TABLE DeviceOrderLines (" +
        "Id int IDENTITY(1,1) NOT NULL PRIMARY KEY, " +
        "DeviceId int NOT NULL REFERENCES devices(id), " +
        "ItemId int NULL REFERENCES Store(id) ON DELETE SET NULL, " +
        "Description nvarchar(200) NOT NULL, IsService bit NOT NULL, " +
        "Quantity int NOT NULL, UnitPrice decimal(18,2) NOT NULL, UnitCost decimal(18,2) NOT NULL)",

        "IF OBJECT_ID('PurchaseOrders', 'U') IS NULL " +
        "CREATE TABLE PurchaseOrders (" +
        "Id int IDENTITY(1,1) NOT NULL PRIMARY KEY, SupplierId int NULL REFERENCES Suppliers(SupplierID) ON DELETE SET NULL, " +
        "Status nvarchar(50) NOT NULL, CreatedAt datetime NOT NULL, CreatedBy nvarchar(100) NULL, Notes nvarchar(max) NULL)",

        "IF OBJECT_ID('PurchaseOrderLines', 'U') IS NULL " +
        "CREATE TABLE PurchaseOrderLines (" +
        "Id int IDENTITY(1,1) NOT NULL PRIMARY KEY, PurchaseOrderId int NOT NULL REFERENCES PurchaseOrders(Id) ON DELETE CASCADE, " +
        "ItemId int NOT NULL REFERENCES Store(id) ON DELETE CASCADE, Quantity int NOT NULL, UnitCost decimal(18,2) NOT NULL)",

        // Device screen lock type; when the column is added, existing passwords are marked as codes,
        // all but the pattern-like ones, which the lock-type repair below marks as patterns.
        "IF COL_LENGTH('devices', 'device_lock_type') IS NULL BEGIN " +
        "ALTER TABLE devices ADD device_lock_type nvarchar(20) NOT NULL CONSTRAINT DF_devices_device_lock_type DEFAULT N'بدون'; " +
        "EXEC('UPDATE devices SET device_lock_type = N''رمز'' WHERE device_lock_type = N''بدون'' " +
        "AND device_password IS NOT NULL AND LTRIM(device_password) <> N'''' AND NOT (LTRIM(RTRIM(device_password)) " +
        "LIKE N''[1-9]-[1-9]%'' AND LTRIM(RTRIM(device_password)) NOT LIKE N''%[^1-9-]%'')'); END",

        // Staff management: deactivation flag and privilege booleans.
        "IF COL_LENGTH('use1', 'IsActive') IS NULL " +
        "ALTER TABLE use1 ADD IsActive bit NOT NULL CONSTRAINT DF_use1_IsActive DEFAULT 1",

        "IF COL_LENGTH('use1', 'CanEditInventory') IS NULL " +
        "BEGIN ALTER TABLE use1 ADD CanEditInventory bit NOT NULL CONSTRAINT DF_use1_CanEditInventory DEFAULT 0; " +
        "EXEC('UPDATE use1 SET CanEditInventory = CanAccessStore'); END",

        "IF COL_LENGTH('use1', 'CanDeleteInventory') IS NULL " +
        "BEGIN ALTER TABLE use1 ADD CanDeleteInventory bit NOT NULL CONSTRAINT DF_use1_CanDeleteInventory DEFAULT 0; " +
        "EXEC('UPDATE use1 SET CanDeleteInventory = CanAccessStore'); END",

        "IF COL_LENGTH('DevicePayments', 'PaymentMethod') IS NULL BEGIN " +
        "ALTER TABLE DevicePayments ADD PaymentMethod nvarchar(50) NOT NULL CONSTRAINT DF_DevicePayments_PaymentMethod DEFAULT N'نقدي'; " +
        "EXEC('UPDATE DevicePayments SET PaymentMethod = N''بطاقة مصرفية'' WHERE Notes = N''شبكة'' '); END",

        "IF COL_LENGTH('use1', 'CommissionPercentage') IS NULL " +
        "ALTER TABLE use1 ADD CommissionPercentage decimal(5,2) NOT NULL CONSTRAINT DF_use1_CommissionPercentage DEFAULT 0",

        // Widens the commission column; rebinds the named default.
        "IF EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('use1') AND name = 'CommissionPercentage' AND precision < 18) " +
        "BEGIN DECLARE @df sysname = (SELECT dc.name FROM sys.default_constraints dc JOIN sys.columns c ON c.object_id = dc.parent_object_id " +
        "AND c.column_id = dc.parent_column_id WHERE dc.parent_object_id = OBJECT_ID('use1') AND c.name = 'CommissionPercentage'); " +
        "IF @df IS NOT NULL EXEC(N'ALTER TABLE use1 DROP CONSTRAINT [' + @df + N']'); " +
        "ALTER TABLE use1 ALTER COLUMN CommissionPercentage decimal(18,2) NOT NULL; " +
        "ALTER TABLE use1 ADD CONSTRAINT DF_use1_CommissionPercentage DEFAULT 0 FOR CommissionPercentage; END",

        "IF COL_LENGTH('devices', 'is_warranty_claim') IS NULL " +
        "ALTER TABLE devices ADD is_warranty_claim bit NOT NULL CONSTRAINT DF_devices_is_warranty_claim DEFAULT 0",

        "IF COL_LENGTH('devices', 'warranty_of_device_id') IS NULL " +
        "ALTER TABLE devices ADD warranty_of_device_id int NULL",

        "IF COL_LENGTH('devices', 'is_diagnosis_only') IS NULL " +
        "ALTER TABLE devices ADD is_diagnosis_only bit NOT NULL CONSTRAINT DF_devices_is_diagnosis_only DEFAULT 0",

        "IF COL_LENGTH('use1', 'CommissionType') IS NULL " +
        "ALTER TABLE use1 ADD CommissionType int NOT NULL CONSTRAINT DF_use1_CommissionType DEFAULT 0",

        "IF COL_LENGTH('use1', 'CanCloseShift') IS NULL " +
        "BEGIN ALTER TABLE use1 ADD CanCloseShift bit NOT NULL CONSTRAINT DF_use1_CanCloseShift DEFAULT 0; " +
        "EXEC('UPDATE use1 SET CanCloseShift = CanViewReports'); END",

        "IF COL_LENGTH('devices', 'technician_id') IS NULL " +
        "ALTER TABLE devices ADD technician_id int NULL REFERENCES use1(id) ON DELETE SET NULL",

        "IF COL_LENGTH('devices', 'feedback_sent_at') IS NULL " +
        "ALTER TABLE devices ADD feedback_sent_at datetime NULL",

        "IF OBJECT_ID('ShiftClosings', 'U') IS NULL " +
        "CREATE TABLE ShiftClosings (" +
        "Id int IDENTITY(1,1) NOT NULL PRIMARY KEY, OpenedAt datetime NOT NULL, ClosedAt datetime NOT NULL, ClosedBy nvarchar(100) NULL, " +
        "PaymentsCount int NOT NULL, CashTotal decimal(18,2) NOT NULL, CardTotal decimal(18,2) NOT NULL, WalletTotal decimal(18,2) NOT NULL, " +
        "ExpensesTotal decimal(18,2) NOT NULL, SupplierPaymentsTotal decimal(18,2) NOT NULL, Notes nvarchar(max) NULL)",

        "IF OBJECT_ID('DeviceModels', 'U') IS NULL " +
        "CREATE TABLE DeviceModels (Id int IDENTITY(1,1) NOT NULL PRIMARY KEY, Platform nvarchar(50) NOT NULL, ModelName nvarchar(100) NOT NULL CONSTRAINT UQ_DeviceModels_ModelName UNIQUE)",

        "IF OBJECT_ID('ItemCompatibleModels', 'U') IS NULL " +
        "CREATE TABLE ItemCompatibleModels (ItemId int NOT NULL REFERENCES Store(id) ON DELETE CASCADE, DeviceModelId int NOT NULL REFERENCES DeviceModels(Id) ON DELETE CASCADE, " +
        "CONSTRAINT PK_ItemCompatibleModels PRIMARY KEY (ItemId, DeviceModelId))",

        "IF COL_LENGTH('Store', 'WarrantyPeriod') IS NULL ALTER TABLE Store ADD WarrantyPeriod nvarchar(50) NULL",
        "IF COL_LENGTH('DeviceOrderLines', 'WarrantyText') IS NULL ALTER TABLE DeviceOrderLines ADD WarrantyText nvarchar(50) NULL",
        "IF COL_LENGTH('Settings', 'AutoSendWhatsAppOnSave') IS NULL ALTER TABLE Settings ADD AutoSendWhatsAppOnSave bit NOT NULL CONSTRAINT DF_Settings_AutoSendWhatsAppOnSave DEFAULT 1",
        "IF COL_LENGTH('Settings', 'ReceiptPaper') IS NULL ALTER TABLE Settings ADD ReceiptPaper int NOT NULL CONSTRAINT DF_Settings_ReceiptPaper DEFAULT 0",
        "IF COL_LENGTH('Settings', 'StickerShowDeviceType') IS NULL ALTER TABLE Settings ADD StickerShowDeviceType bit NOT NULL CONSTRAINT DF_Settings_StickerShowDeviceType DEFAULT 1",
        "IF COL_LENGTH('Settings', 'StickerShowProblem') IS NULL ALTER TABLE Settings ADD StickerShowProblem bit NOT NULL CONSTRAINT DF_Settings_StickerShowProblem DEFAULT 1",
        "IF COL_LENGTH('Settings', 'StickerShowInvoiceNumber') IS NULL ALTER TABLE Settings ADD StickerShowInvoiceNumber bit NOT NULL CONSTRAINT DF_Settings_StickerShowInvoiceNumber DEFAULT 1",
        "IF COL_LENGTH('Settings', 'StickerShowDate') IS NULL ALTER TABLE Settings ADD StickerShowDate bit NOT NULL CONSTRAINT DF_Settings_StickerShowDate DEFAULT 1",
        "IF COL_LENGTH('Settings', 'StickerShowCost') IS NULL ALTER TABLE Settings ADD StickerShowCost bit NOT NULL CONSTRAINT DF_Settings_StickerShowCost DEFAULT 1",
        "IF COL_LENGTH('Settings', 'StickerWidth') IS NULL ALTER TABLE Settings ADD StickerWidth float NOT NULL CONSTRAINT DF_Settings_StickerWidth DEFAULT 50",
        "IF COL_LENGTH('Settings', 'StickerHeight') IS NULL ALTER TABLE Settings ADD StickerHeight float NOT NULL CONSTRAINT DF_Settings_StickerHeight DEFAULT 25",
        "IF COL_LENGTH('Settings', 'StickerFontSize') IS NULL ALTER TABLE Settings ADD StickerFontSize float NOT NULL CONSTRAINT DF_Settings_StickerFontSize DEFAULT 11",

        "IF OBJECT_ID('TechnicianTransactions', 'U') IS NULL " +
        "CREATE TABLE TechnicianTransactions (Id int IDENTITY(1,1) NOT NULL PRIMARY KEY, TechnicianId int NOT NULL REFERENCES use1(id) ON DELETE CASCADE, " +
        "TransactionType int NOT NULL, Amount decimal(18,2) NOT NULL, TransactionDate datetime NOT NULL, DeviceId int NULL, Notes nvarchar(250) NULL, CreatedBy nvarchar(100) NULL)",

        "IF COL_LENGTH('Settings', 'ShopLogoPath') IS NULL ALTER TABLE Settings ADD ShopLogoPath nvarchar(500) NULL",
        "IF COL_LENGTH('Settings', 'IsWebServerEnabled') IS NULL ALTER TABLE Settings ADD IsWebServerEnabled bit NOT NULL CONSTRAINT DF_Settings_IsWebServerEnabled DEFAULT 0",

        // One-shot data repairs are recorded in AppliedFixes so each runs once.
        "IF OBJECT_ID('AppliedFixes', 'U') IS NULL CREATE TABLE AppliedFixes (Name nvarchar(100) NOT NULL PRIMARY KEY, AppliedAt datetime NOT NULL)",

        "IF NOT EXISTS (SELECT 1 FROM AppliedFixes WHERE Name = N'DeviceLockTypeRepair') BEGIN " +
        "UPDATE devices SET device_lock_type = CASE WHEN LTRIM(RTRIM(device_password)) LIKE N'[1-9]-[1-9]%' " +
        "AND LTRIM(RTRIM(device_password)) NOT LIKE N'%[^1-9-]%' THEN N'نمط' ELSE N'رمز' END " +
        "WHERE (device_lock_type IS NULL OR device_lock_type = N'بدون' OR device_lock_type = N'') " +
        "AND device_password IS NOT NULL AND LTRIM(RTRIM(device_password)) <> N''; " +
        "INSERT INTO AppliedFixes (Name, AppliedAt) VALUES (N'DeviceLockTypeRepair', GETDATE()); END",

        // Backfills accrual rows for devices delivered before commissions existed.
        "IF NOT EXISTS (SELECT 1 FROM AppliedFixes WHERE Name = N'TechnicianCommissionBackfill') BEGIN " +
        "INSERT INTO TechnicianTransactions (TechnicianId, TransactionType, Amount, TransactionDate, DeviceId, Notes, CreatedBy) " +
        "SELECT d.technician_id, 0, ROUND(CASE WHEN d.cost_device - d.discount > 0 THEN d.cost_device - d.discount ELSE 0 END * u.CommissionPercentage / 100, 0), " +
        "d.date_device_d, d.id, N'عمولة مرحّلة عن جهاز مسلَّم', N'النظام' " +
        "FROM devices d JOIN use1 u ON u.id = d.technician_id " +
        "WHERE d.is_deleted = 0 AND d.Status_device = N'تم التسليم للعميل' AND d.technician_id IS NOT NULL " +
        "AND d.date_device_d IS NOT NULL AND u.CommissionPercentage > 0 " +
        "AND NOT EXISTS (SELECT 1 FROM TechnicianTransactions t WHERE t.DeviceId = d.id AND t.TransactionType = 0); " +
        "INSERT INTO AppliedFixes (Name, AppliedAt) VALUES (N'TechnicianCommissionBackfill', GETDATE()); END",

        // Removes retired device types that no device references.
        "IF NOT EXISTS (SELECT 1 FROM AppliedFixes WHERE Name = N'PhoneOnlyDeviceTypes') BEGIN " +
        "DELETE t FROM Device_Type t WHERE t.Name_Type IN (N'حاسوب محمول', N'شاشات', N'أجهزة منزلية') " +
        "AND NOT EXISTS (SELECT 1 FROM devices d WHERE d.device_type_id = t.id); " +
        "INSERT INTO AppliedFixes (Name, AppliedAt) VALUES (N'PhoneOnlyDeviceTypes', GETDATE()); END",

        // Shop-level expenses (مصروفات المحل).
        "IF OBJECT_ID('ShopExpenses', 'U') IS NULL " +
        "CREATE TABLE ShopExpenses (Id int IDENTITY(1,1) NOT NULL PRIMARY KEY, Amount decimal(18,2) NOT NULL, " +
        "Description nvarchar(200) NOT NULL, ExpenseDate datetime NOT NULL, CreatedBy nvarchar(100) NULL, " +
        "ShiftClosingId int NULL REFERENCES ShiftClosings(Id))",

        // Expense category and an optional link to a device; added separately
        // so they exist however the table was created above.
        "IF COL_LENGTH('ShopExpenses', 'Kind') IS NULL " +
        "ALTER TABLE ShopExpenses ADD Kind int NOT NULL CONSTRAINT DF_ShopExpenses_Kind DEFAULT 0",
        "IF COL_LENGTH('ShopExpenses', 'DeviceId') IS NULL " +
        "ALTER TABLE ShopExpenses ADD DeviceId int NULL",
    ];

    /// <summary>
    /// Converts payments recorded against a device before payment tracking existed
    /// into an advance payment row. Devices that already have payment rows are left
    /// untouched, so the backfill runs exactly once for each affected device.
    /// </summary>
    private const string BackfillLegacyPayments =
        "INSERT INTO DevicePayments (DeviceID, Amount, PaymentDate, PaymentType, ReceivedBy, Notes) " +
        "SELECT d.id, d.payment, COALESCE(TRY_CONVERT(datetime, d.date_device), GETDATE()), N'عربون مقدم', d.created_by, N'رصيد مرحّل من سجل الجهاز' " +
        "FROM devices d " +
        "WHERE d.payment > 0 AND NOT EXISTS (SELECT 1 FROM DevicePayments p WHERE p.DeviceID = d.id)";

    /// <summary>
    /// Two statements that must run in this order. The first creates one customer per normalized
    /// phone, and the second links devices to customers by that phone. Normalizing strips spaces
    /// and hyphens, so '050 123-4567' and '0501234567' both become '0501234567'. They yield one
    /// customer, named with the largest of the grouped names under the column's collation. Devices
    /// with a null or blank phone, or with customer_id already set, are left alone. Existing
    /// customers are compared on Phone exactly as stored, so one saved with spaces or hyphens does
    /// not match and a new row is inserted.
    /// </summary>
    private static readonly string[] CustomerBackfill =
    [
        // Matched on an equal phone, so any existing customer record is reused
        // instead of being duplicated (MAX keeps the SQL Server GROUP BY valid).
        "INSERT INTO Customers (Name, Phone, CreatedAt) " +
        "SELECT MAX(COALESCE(d.name_cust, N'')), REPLACE(REPLACE(d.phone_cust, N' ', N''), N'-', N''), GETDATE() " +
        "FROM devices d " +
        "WHERE d.customer_id IS NULL AND d.phone_cust IS NOT NULL AND LTRIM(d.phone_cust) <> N'' " +
        "AND NOT EXISTS (SELECT 1 FROM Customers c WHERE c.Phone = REPLACE(REPLACE(d.phone_cust, N' ', N''), N'-', N'')) " +
        "GROUP BY REPLACE(REPLACE(d.phone_cust, N' ', N''), N'-', N'')",

        "UPDATE d SET customer_id = c.Id " +
        "FROM devices d JOIN Customers c ON c.Phone = REPLACE(REPLACE(d.phone_cust, N' ', N''), N'-', N'') " +
        "WHERE d.customer_id IS NULL",
    ];

    /// <summary>
    /// Runs the schema list first, then the payment backfill, then the customer backfill. The
    /// backfills depend on what the list adds (the DevicePayments defaults, the Customers table,
    /// devices.customer_id), so running them earlier would fail on an older database. All of it is
    /// raw SQL on the caller's context, done before InitializeAsync checks or seeds any table.
    /// </summary>
    private static async Task UpgradeSchemaAsync(AppDbContext context, CancellationToken cancellationToken)
    {
        // Entries that add a column and then fill it wrap the UPDATE in EXEC. SQL Server compiles
        // a whole batch before running it and would reject a direct reference to a column added in
        // that same batch. The commission widening finds whatever default constraint is bound to
        // CommissionPercentage in sys.default_constraints and drops it, because ALTER COLUMN fails
        // while a default depends on the column. It then re-adds DF_use1_CommissionPercentage, and
        // once the precision is 18 its guard is false.
        foreach (string statement in SchemaUpgrades)
        {
            // Each string is sent as its own command, so when one throws, the ones before it stay
            // applied and their guards skip them on the next run. The lock-type repair treats a
            // trimmed password as pattern-like when it is a digit 1-9, a hyphen, a digit 1-9, and
            // then only digits 1-9 and hyphens. So '1-5-9' is a pattern, while '1234', '0-1' and
            // '1-2a' are codes. The commission backfill posts ROUND(max(cost_device - discount, 0)
            // × CommissionPercentage / 100, 0): cost 500, discount 50 and 10% give 45, and a
            // discount above the cost gives 0. It skips devices that already have a type-0 row.
            await context.Database.ExecuteSqlRawAsync(statement, cancellationToken);
        }

        // Not recorded in AppliedFixes, so it runs on every initialization. What stops repeats is
        // the NOT EXISTS check, which counts any DevicePayments row for the device, soft-deleted
        // ones included. The row date is TRY_CONVERT of date_device, falling back to the server's
        // current time when that value is null or cannot be converted.
        await context.Database.ExecuteSqlRawAsync(BackfillLegacyPayments, cancellationToken);

        // The link step also catches customers that existed before this run, so a device whose
        // normalized phone matches an older customer is attached to it without a new row.
        foreach (string statement in CustomerBackfill)
        {
            await context.Database.ExecuteSqlRawAsync(statement, cancellationToken);
        }
    }

    /// <summary>
    /// Determines whether the underlying data store contains at least one user account.
    /// </summary>
    /// <remarks>Use this method to determine if any users have been created before performing user
    /// management or authentication operations. The value reflects the current state of the data store and may change
    /// between calls if users are added or removed.</remarks>
    /// <param name="cancellationToken">A token to monitor for cancellation requests. The operation immediately stops if cancellation is requested.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains <see langword="true"/> if at least
    /// one user exists; otherwise, <see langword="false"/>.</returns>
    public async Task<bool> HasUsersAsync(CancellationToken cancellationToken = default)
    {
        // Opens and disposes its own context, and the query is a single existence check, so no
        // user rows are loaded.
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        return await context.Users.AnyAsync(cancellationToken);
    }

    /// <summary>
    /// Describes the phone models seeded into the catalog.
    /// </summary>
    private static IEnumerable<DeviceModel> DefaultDeviceModels()
    {
        // Every name across both arrays must be distinct. The DeviceModels table created by the
        // schema list declares ModelName UNIQUE, so a repeated name would make the seeding
        // SaveChangesAsync in InitializeAsync throw.
        var apple = new[]
        {
            "iPhone 7", "iPhone 7 Plus", "iPhone 8", "iPhone 8 Plus", "iPhone X",
            "iPhone XR", "iPhone XS", "iPhone XS Max", "iPhone 11", "iPhone 11 Pro",
            "iPhone 11 Pro Max", "iPhone SE (2020)", "iPhone SE (2022)", "iPhone 12 mini", "iPhone 12",
            "iPhone 12 Pro", "iPhone 12 Pro Max", "iPhone 13 mini", "iPhone 13", "iPhone 13 Pro",
            "iPhone 13 Pro Max", "iPhone 14", "iPhone 14 Plus", "iPhone 14 Pro", "iPhone 14 Pro Max",
            "iPhone 15", "iPhone 15 Plus", "iPhone 15 Pro", "iPhone 15 Pro Max", "iPhone 16",
            "iPhone 16 Plus", "iPhone 16 Pro", "iPhone 16 Pro Max"
        };

        var samsung = new[]
        {
            "Galaxy S20", "Galaxy S20+", "Galaxy S20 Ultra", "Galaxy S20 FE",
            "Galaxy S21", "Galaxy S21+", "Galaxy S21 Ultra", "Galaxy S21 FE",
            "Galaxy S22", "Galaxy S22+", "Galaxy S22 Ultra",
            "Galaxy S23", "Galaxy S23+", "Galaxy S23 Ultra", "Galaxy S23 FE",
            "Galaxy S24", "Galaxy S24+", "Galaxy S24 Ultra",
            "Galaxy Note 10", "Galaxy Note 10+", "Galaxy Note 20", "Galaxy Note 20 Ultra",
            "Galaxy A12", "Galaxy A13", "Galaxy A14", "Galaxy A15",
            "Galaxy A24", "Galaxy A25",
            "Galaxy A32", "Galaxy A33", "Galaxy A34", "Galaxy A35",
            "Galaxy A52", "Galaxy A53", "Galaxy A54", "Galaxy A55",
            "Galaxy Z Flip5", "Galaxy Z Fold5"
        };

        // Returns a lazy sequence that is built when InitializeAsync passes it to AddRange. Names
        // from the first array get DevicePlatform.iOS and those from the second get
        // DevicePlatform.Android, in array order.
        return apple.Select(name => new DeviceModel
        {
            Platform = DevicePlatform.iOS,
            ModelName = name
        }).Concat(samsung.Select(name => new DeviceModel
        {
            Platform = DevicePlatform.Android,
            ModelName = name
        }));
    }

    /// <summary>
    /// Creates the first-ever administrator account and registers the shop name.
    /// Only valid while the user table is empty so the bootstrap privilege can
    /// never be used to escalate an existing account.
    /// </summary>
    public async Task<AppUser> CreateFirstAdminAsync(string companyName, string adminName, string userName, string password, CancellationToken cancellationToken = default)
    {
        // Checks run in order and stop at the first failure, each throwing BusinessRuleException
        // with a message meant for the user. Names are only checked for blank input here and are
        // trimmed when stored.
        if (string.IsNullOrWhiteSpace(companyName))
            throw new BusinessRuleException("أدخل اسم المركز");
        if (string.IsNullOrWhiteSpace(adminName))
            throw new BusinessRuleException("أدخل اسم المدير");
        if (string.IsNullOrWhiteSpace(userName))
            throw new BusinessRuleException("أدخل اسم الدخول");
        // Length is measured on the raw string, so 'abc' (3) is rejected and 'abcd' (4) passes.
        if (password.Length < MinPasswordLength)
            throw new BusinessRuleException($"كلمة المرور يجب ألا تقل عن {MinPasswordLength} أحرف");

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Checked in the same context just before the insert. Once any user exists, including one
        // added after HasUsersAsync returned false, the call fails before anything is written.
        if (await context.Users.AnyAsync(cancellationToken))
            throw new BusinessRuleException("تمت تهيئة النظام مسبقاً؛ سجّل الدخول بحساب المدير");

        // GrantAll receives the new user, and its return value is what gets added and saved. Name
        // and UserName are trimmed, while the password is hashed exactly as typed.
        var admin = PermissionCatalog.GrantAll(new AppUser
        {
            // The first account gets every privilege
            Name = adminName.Trim(),
            UserName = userName.Trim(),
            Password = PasswordHasher.Hash(password),
            IsAdmin = true
        });
        context.Users.Add(admin);

        // Only the row FirstOrDefaultAsync returns is renamed. If no settings row exists yet, the
        // company name is not stored anywhere, which is why InitializeAsync, which seeds that row,
        // has to run first.
        var settings = await context.Settings.FirstOrDefaultAsync(cancellationToken);
        if (settings is not null)
            settings.CompanyName = companyName.Trim();

        // The new user and the settings change are committed by one SaveChangesAsync, so both are
        // stored, or neither is if it throws.
        await context.SaveChangesAsync(cancellationToken);
        return admin;
    }

    /// <summary>
    /// Ensures the database is created, applies schema upgrades, and seeds initial data once.
    /// </summary>
    /// <remarks>Subsequent calls after the first successful initialization are ignored. This
    /// method is safe to call multiple times in a single application session. Each kind of default
    /// data is seeded only when its table is empty.</remarks>
    /// <param name="cancellationToken">A token that can be used to cancel the initialization operation.</param>
    /// <returns>A task that represents the asynchronous initialization operation.</returns>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Returns early on later calls to the same instance. The flag is set only at the end, so
        // an earlier call that failed does not stop this one from retrying.
        if (_isInitialized)
            return;

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // EnsureCreatedAsync builds the schema from the model only when the database is missing
        // and leaves an existing one unchanged. That is why UpgradeSchemaAsync follows, to add
        // what older databases lack.
        await context.Database.EnsureCreatedAsync(cancellationToken);
        await UpgradeSchemaAsync(context, cancellationToken);

        // Each seed is decided on its own by whether its table is empty. A database that already
        // has even one model, type or settings row keeps it and receives none of that kind of
        // default.
        if (!await context.DeviceModels.AnyAsync(cancellationToken))
            context.DeviceModels.AddRange(DefaultDeviceModels());

        if (!await context.DeviceTypes.AnyAsync(cancellationToken))
        {
            context.DeviceTypes.AddRange(DefaultDeviceTypes.Select(name => new DeviceType { Name = name }));
        }

        // This row is also the one CreateFirstAdminAsync later renames with the company name the
        // user enters.
        if (!await context.Settings.AnyAsync(cancellationToken))
        {
            context.Settings.Add(new AppSettings
            {
                CompanyName = "مركز صيانة الهواتف",
                ReceiptFooter = "المركز غير مسؤول عن الأجهزة المتروكة لأكثر من شهرين.",

                TrackingApiUrl = "https://tracking.example/api/tracking.php"
            });
        }

        // All seeded rows are saved in one call, after the upgrade SQL has already been committed
        // on its own. The flag below is set only when this save succeeds.
        await context.SaveChangesAsync(cancellationToken);
        _isInitialized = true;
    }
}
