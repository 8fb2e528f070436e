using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Interfaces;

namespace Dralarix.Data.Context;

/// <summary>
/// The shop database. Tables and columns carry the names the T-SQL in DbInitializer uses (devices,
/// use1, Store, Device_Type, ...), because on a new database EnsureCreated builds them from this
/// model and the upgrade statements that run at every start read them.
/// </summary>
public class AppDbContext : DbContext
{
    private readonly IUserSession? _session;

    /// <summary>
    /// The session names the user that SaveChanges writes into the log; without one (design-time
    /// tooling) changes are logged under <see cref="AuditTrail.SystemUser"/>.
    /// </summary>
    public AppDbContext(DbContextOptions<AppDbContext> options, IUserSession? session = null)
        : base(options)
    {
        _session = session;
    }

    public DbSet<AppUser> Users => Set<AppUser>();
    public DbSet<AppSettings> Settings => Set<AppSettings>();
    public DbSet<DeviceModel> DeviceModels => Set<DeviceModel>();
    public DbSet<DeviceType> DeviceTypes => Set<DeviceType>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<DeviceImage> DeviceImages => Set<DeviceImage>();
    public DbSet<DevicePayment> Payments => Set<DevicePayment>();

    /// <summary>
    /// The log rows join the change they describe, so both are saved in one transaction. The rows of
    /// new records get the keys the database generated in a second save right after (in the same
    /// transaction when one is open).
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        // Filled by Collect with the log rows of records that get their key from the database on
        // this save.
        var newKeys = new List<(AuditLog Log, EntityEntry Entry)>();
        AuditLogs.AddRange(AuditTrail.Collect(ChangeTracker, _session?.UserName, newKeys));
        // The log rows were added above, so this one save writes them with the changes they
        // describe, and saved counts them too.
        int saved = base.SaveChanges(acceptAllChangesOnSuccess);
        // Without accepted changes, the entries stay Added or Modified and a second save would
        // write them again, so the rows of new records keep their collected values.
        if (acceptAllChangesOnSuccess && newKeys.Count > 0)
        {
            AuditTrail.SetSavedKeys(newKeys);
            // This save writes the keys SetSavedKeys filled in; its count is not added to the
            // returned value.
            base.SaveChanges(acceptAllChangesOnSuccess);
        }
        return saved;
    }

    public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        var newKeys = new List<(AuditLog Log, EntityEntry Entry)>();
        AuditLogs.AddRange(AuditTrail.Collect(ChangeTracker, _session?.UserName, newKeys));
        int saved = await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        if (acceptAllChangesOnSuccess && newKeys.Count > 0)
        {
            AuditTrail.SetSavedKeys(newKeys);
            await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        }
        return saved;
    }

    /// <summary>
    /// Conventions apply to every property of that type in every entity; explicit configuration in
    /// OnModelCreating wins, as the 20-character lock type column does.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // Money columns are decimal(18,2) throughout the SQL.
        configurationBuilder.Properties<decimal>().HavePrecision(18, 2);

        // Enums with an EnumLabels map are stored as their Arabic label (the SQL compares
        // Status_device = N'تم التسليم للعميل'); the others stay int.
        Labelled<DeviceStatus>(configurationBuilder);
        Labelled<DeviceLockType>(configurationBuilder);
        Labelled<PaymentType>(configurationBuilder);
        Labelled<PaymentMethod>(configurationBuilder);
        Labelled<DevicePlatform>(configurationBuilder);
        Labelled<PurchaseOrderStatus>(configurationBuilder);
        Labelled<AuditAction>(configurationBuilder);
        Labelled<ItemType>(configurationBuilder);
        Labelled<MovementType>(configurationBuilder);
        Labelled<SupplierTransactionType>(configurationBuilder);
    }

    /// <summary>
    /// Every label must fit in 50 characters, or in the smaller length a property sets itself.
    /// </summary>
    private static void Labelled<TEnum>(ModelConfigurationBuilder configurationBuilder) where TEnum : struct, Enum
        => configurationBuilder.Properties<TEnum>().HaveConversion<LabelConverter<TEnum>>().HaveMaxLength(50);

    private sealed class LabelConverter<TEnum>() : ValueConverter<TEnum, string>(
        v => EnumLabels.ToLabel(v), s => EnumLabels.FromLabel<TEnum>(s))
        where TEnum : struct, Enum;

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<DeviceOrder>(e =>
        {
            e.ToTable("devices");
            e.Property(d => d.Id).HasColumnName("id");
            e.Property(d => d.CustomerName).HasColumnName("name_cust");
            e.Property(d => d.CustomerPhone).HasColumnName("phone_cust");
            e.Property(d => d.Status).HasColumnName("Status_device");
            e.Property(d => d.ReceivedAt).HasColumnName("date_device");
            e.Property(d => d.DeliveredAt).HasColumnName("date_device_d");
            e.Property(d => d.LaborCost).HasColumnName("cost_device");
            e.Property(d => d.Paid).HasColumnName("payment");
            e.Property(d => d.CreatedBy).HasColumnName("created_by");
            e.Property(d => d.DeviceLockValue).HasColumnName("device_password");
            e.Property(d => d.DeviceLockType).HasColumnName("device_lock_type").HasMaxLength(20);
            e.Property(d => d.DeviceTypeId).HasColumnName("device_type_id");
            e.Property(d => d.IsDeleted).HasColumnName("is_deleted");
            e.Property(d => d.DeletedAt).HasColumnName("deleted_at");
            e.Property(d => d.DeletedBy).HasColumnName("deleted_by").HasMaxLength(100);
            e.Property(d => d.Discount).HasColumnName("discount");
            e.Property(d => d.CustomerId).HasColumnName("customer_id");
            e.Property(d => d.RepairedAt).HasColumnName("repaired_at");
            e.Property(d => d.ReminderSentAt).HasColumnName("reminder_sent_at");
            e.Property(d => d.FeedbackSentAt).HasColumnName("feedback_sent_at");
            e.Property(d => d.InvoiceId).HasColumnName("invoice_id");
            e.Property(d => d.IsWarrantyClaim).HasColumnName("is_warranty_claim");
            e.Property(d => d.WarrantyOfDeviceId).HasColumnName("warranty_of_device_id");
            e.Property(d => d.IsDiagnosisOnly).HasColumnName("is_diagnosis_only");
            e.Property(d => d.TechnicianId).HasColumnName("technician_id");
            // Filled by DeviceRepository from DeviceImages; not a column.
            e.Ignore(d => d.ImageCount);
            // Soft-deleted devices are hidden from every query and navigation; reading them takes
            // IgnoreQueryFilters.
            e.HasQueryFilter(d => !d.IsDeleted);

            // DeviceOrderLine has no navigation back, so the key is named here.
            e.HasMany(d => d.Lines).WithOne().HasForeignKey(l => l.DeviceId).OnDelete(DeleteBehavior.NoAction);
            e.HasMany(d => d.Payments).WithOne(p => p.Device).HasForeignKey(p => p.DeviceId).OnDelete(DeleteBehavior.NoAction);
            // Deleting a type, customer or technician leaves the devices without one.
            e.HasOne(d => d.DeviceType).WithMany(t => t.Devices).HasForeignKey(d => d.DeviceTypeId).OnDelete(DeleteBehavior.SetNull);
            e.HasOne(d => d.Customer).WithMany(c => c.Devices).HasForeignKey(d => d.CustomerId).OnDelete(DeleteBehavior.SetNull);
            e.HasOne(d => d.Technician).WithMany().HasForeignKey(d => d.TechnicianId).OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<DevicePayment>(e =>
        {
            e.ToTable("DevicePayments");
            e.Property(p => p.DeviceId).HasColumnName("DeviceID");
            e.HasQueryFilter(p => !p.IsDeleted);
        });

        modelBuilder.Entity<DeviceImage>().ToTable("DeviceImages")
            .HasOne<DeviceOrder>().WithMany().HasForeignKey(i => i.DeviceId).OnDelete(DeleteBehavior.NoAction);

        modelBuilder.Entity<InventoryItem>(e =>
        {
            e.ToTable("Store");
            e.Property(i => i.Id).HasColumnName("id");
            // A save of an item changed by someone else since it was read throws
            // DbUpdateConcurrencyException.
            e.Property(i => i.RowVersion).IsRowVersion();
            // Items may have no code; a given code belongs to one item only.
            e.Property(i => i.ItemCode).IsRequired(false).HasMaxLength(50);
            // On SQL Server, EF filters a unique index on a nullable column to non-null values, so
            // many items may have no code.
            e.HasIndex(i => i.ItemCode).IsUnique();
        });

        modelBuilder.Entity<AppUser>(e =>
        {
            e.ToTable("use1");
            e.Property(u => u.Id).HasColumnName("id");
            e.Property(u => u.CommissionValue).HasColumnName("CommissionPercentage");
        });

        modelBuilder.Entity<AppSettings>().ToTable("Settings")
            .Property(s => s.ReceiptPaperSize).HasColumnName("ReceiptPaper");

        modelBuilder.Entity<DeviceType>(e =>
        {
            e.ToTable("Device_Type");
            e.Property(t => t.Id).HasColumnName("id");
            e.Property(t => t.Name).HasColumnName("Name_Type");
        });

        modelBuilder.Entity<Supplier>().ToTable("Suppliers").Property(s => s.Id).HasColumnName("SupplierID");

        modelBuilder.Entity<DeviceModel>(e =>
        {
            e.ToTable("DeviceModels");
            e.Property(m => m.ModelName).HasMaxLength(100);
            e.HasIndex(m => m.ModelName).IsUnique();
        });

        // One link per item and model pair; adding the same pair twice fails on save.
        modelBuilder.Entity<ItemCompatibleModel>().ToTable("ItemCompatibleModels").HasKey(l => new { l.ItemId, l.DeviceModelId });
        // Deleting an item, customer or supplier keeps the lines, invoices and orders but clears
        // their link.
        modelBuilder.Entity<DeviceOrderLine>().ToTable("DeviceOrderLines")
            .HasOne(l => l.Item).WithMany().HasForeignKey(l => l.ItemId).OnDelete(DeleteBehavior.SetNull);
        modelBuilder.Entity<ServiceInvoice>().ToTable("ServiceInvoices")
            .HasOne(i => i.Customer).WithMany().HasForeignKey(i => i.CustomerId).OnDelete(DeleteBehavior.SetNull);
        modelBuilder.Entity<PurchaseOrder>().ToTable("PurchaseOrders")
            .HasOne(o => o.Supplier).WithMany().HasForeignKey(o => o.SupplierId).OnDelete(DeleteBehavior.SetNull);
        modelBuilder.Entity<ShiftClosing>().ToTable("ShiftClosings").Property(s => s.ClosedBy).IsRequired(false);
        modelBuilder.Entity<ShopExpense>().ToTable("ShopExpenses").HasOne<ShiftClosing>().WithMany().HasForeignKey(x => x.ShiftClosingId);
        modelBuilder.Entity<PurchaseOrderLine>().ToTable("PurchaseOrderLines");
        modelBuilder.Entity<TechnicianTransaction>().ToTable("TechnicianTransactions");
        modelBuilder.Entity<ServiceItem>().ToTable("Services");
        modelBuilder.Entity<Customer>().ToTable("Customers");
        modelBuilder.Entity<StockMovement>().ToTable("StockMovements");
        modelBuilder.Entity<WasteRecord>().ToTable("WasteRecords");
        modelBuilder.Entity<SupplierTransaction>().ToTable("SupplierTransactions");
    }
}
