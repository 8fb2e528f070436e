using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;

namespace Dralarix.Data.Context;

/// <summary>
/// Builds the operation-log entries for data changes.
///
/// <para>They are produced during <c>SaveChanges</c>, so every caller is covered
/// equally.</para>
///
/// <para>Only <b>who/what-on-which-record</b> is stored, and secrets are masked
/// rather than omitted. Log rows are never audited themselves, and neither is
/// the image-cache catalogue.</para>
/// </summary>
internal static class AuditTrail
{
    public const string SystemUser = "النظام";

    /// <summary>Arabic display names for the audited entity types.</summary>
    private static readonly Dictionary<Type, string> EntityLabels = new()
    {
        [typeof(DeviceOrder)] = "أمر صيانة",
        [typeof(DevicePayment)] = "دفعة",
        [typeof(InventoryItem)] = "صنف مخزن",
        [typeof(ServiceItem)] = "خدمة",
        [typeof(StockMovement)] = "حركة مخزون",
        [typeof(WasteRecord)] = "سجل توالف",
        [typeof(Supplier)] = "مورد",
        [typeof(SupplierTransaction)] = "حركة مورد",
        [typeof(AppUser)] = "مستخدم",
        [typeof(DeviceType)] = "نوع جهاز",
        [typeof(AppSettings)] = "الإعدادات",
        [typeof(Customer)] = "عميل",
        [typeof(ServiceInvoice)] = "فاتورة استلام",
        [typeof(DeviceOrderLine)] = "بند فاتورة",
        [typeof(PurchaseOrder)] = "طلب شراء",
        [typeof(PurchaseOrderLine)] = "بند طلب شراء",
    };

    /// <summary>
    /// Properties whose value never reaches the log verbatim, in either direction.
    /// </summary>
    private static readonly HashSet<string> SensitiveProperties = new()
    {
        "Password", "TrackingApiKey", "TrackingSecretKey", "DeviceLockValue",
    };

    /// <summary>
    /// Properties that only ever move in the background. An edit of <b>only</b> these
    /// columns logs nothing at all.
    /// </summary>
    private static readonly HashSet<string> BackgroundProperties = new()
    {
        nameof(DeviceOrder.IsCloudSynced),
        nameof(DeviceOrder.Paid),
        nameof(DeviceOrder.Remaining),
        nameof(DeviceOrder.Barcode),
    };

    /// <summary>
    /// Builds rows for every change in the tracker. Call before <c>SaveChanges</c> so the
    /// entries save in the same transaction as the change they describe.
    ///
    /// <para>A key that the database generates is still a placeholder here; the entries of such new
    /// records are added to <paramref name="newKeys"/>, and <see cref="SetSavedKeys"/> gives them
    /// the real key once the save has run.</para>
    /// </summary>
    public static List<AuditLog> Collect(ChangeTracker changeTracker, string? userName, List<(AuditLog Log, EntityEntry Entry)> newKeys)
    {
        var logs = new List<AuditLog>();
        string user = string.IsNullOrWhiteSpace(userName) ? SystemUser : userName;

        // The entries are copied into a list first, so the tracker can change while rows are built
        // without breaking the loop.
        foreach (var entry in changeTracker.Entries().ToList())
        {
            // Log rows are skipped so that writing the log never logs itself, and image-cache rows
            // are skipped so they never produce entries.
            if (entry.Entity is AuditLog || entry.Entity is DeviceImage)
            {
                continue;
            }

            AuditAction action;
            string changes;
            if (entry.State == EntityState.Added)
            {
                action = AuditAction.Created;
                // For an added entity the original value equals the value being inserted, so this
                // lists the new record's contents.
                changes = Describe(entry.Properties.Select(p => (p.Metadata.Name, p.OriginalValue)));
            }
            else if (entry.State == EntityState.Modified)
            {
                // Byte arrays are left out because they cannot be rendered, and properties marked
                // modified but holding an unchanged value are left out too.
                var modified = entry.Properties
                    .Where(p => p.IsModified &&
                                p.Metadata.ClrType != typeof(byte[]) &&
                                !Equals(p.OriginalValue, p.CurrentValue))
                    .ToList();
                // An entity marked modified with no real difference gets no entry.
                if (modified.Count == 0)
                {
                    continue;
                }

                // Background-only touches (IsCloudSynced after each sync) are not edits.
                if (modified.All(p => BackgroundProperties.Contains(p.Metadata.Name)))
                {
                    continue;
                }

                // A soft delete arrives as an edit that sets IsDeleted to true, so it is recorded
                // as a delete even when other columns change with it.
                action = modified.Any(p => p.Metadata.Name == nameof(ISoftDeletable.IsDeleted) &&
                                           p.CurrentValue is true)
                    ? AuditAction.Deleted
                    : AuditAction.Modified;
                // Each change reads "Name: old ← new", separated by Arabic semicolons, for example
                // "Price: 10 ← 12.5".
                changes = string.Join("؛ ", modified.Select(p =>
                    $"{p.Metadata.Name}: {Format(p.Metadata.Name, p.OriginalValue)} ← {Format(p.Metadata.Name, p.CurrentValue)}"));
            }
            else
            {
                continue;
            }

            var log = new AuditLog
            {
                UserName = user,
                Action = action,
                EntityName = EntityLabels.GetValueOrDefault(entry.Metadata.ClrType, entry.Metadata.ClrType.Name),
                EntityKey = KeyOf(entry),
                Changes = Truncate(changes),
            };
            logs.Add(log);
            if (entry.Properties.Any(p => p.IsTemporary))
            {
                newKeys.Add((log, entry));
            }
        }

        return logs;
    }

    /// <summary>Writes the keys the database generated on save into the entries of the new records.</summary>
    public static void SetSavedKeys(List<(AuditLog Log, EntityEntry Entry)> newKeys)
    {
        foreach (var (log, entry) in newKeys)
        {
            log.EntityKey = KeyOf(entry);
        }
    }

    private static string KeyOf(EntityEntry entry) =>
        string.Join(",", entry.Metadata.FindPrimaryKey()?.Properties
            .Select(p => entry.Property(p.Name).CurrentValue) ?? Array.Empty<object?>());

    /// <summary>Longest change text stored; longer text is cut and ends with an ellipsis.</summary>
    private const int MaxChangesLength = 2000;

    /// <summary>
    /// Nulls, byte arrays and empty strings are dropped so that a new record's entry lists only the
    /// values that were set.
    /// </summary>
    private static string Describe(IEnumerable<(string Name, object? Value)> values) =>
        string.Join("؛ ", values.Where(v => v.Value is not null and not byte[] and not "")
            .Select(v => $"{v.Name}: {Format(v.Name, v.Value)}"));

    /// <summary>
    /// Text of exactly 2000 characters is kept as it is. Longer text keeps its first 2000
    /// characters and gets "…" appended, giving 2001.
    /// </summary>
    public static string? Truncate(string? text) =>
        text is null || text.Length <= MaxChangesLength
            ? text : text[..MaxChangesLength] + "…";

    /// <summary>Plain-language rendering of a value for the log.</summary>
    private static string Format(string propertyName, object? value)
    {
        if (value is null)
        {
            return "—";
        }

        // Masking happens after the null check, so a secret that was cleared still shows as "—".
        if (SensitiveProperties.Contains(propertyName))
        {
            return Masked;
        }

        return value switch
        {
            DeviceStatus status => EnumLabels.ToLabel(status),
            MovementType movement => EnumLabels.ToLabel(movement),
            PaymentType payment => EnumLabels.ToLabel(payment),
            ItemType item => EnumLabels.ToLabel(item),
            SupplierTransactionType transaction => EnumLabels.ToLabel(transaction),
            DateTime date => date.ToString("yyyy/MM/dd HH:mm"),
            decimal money => money.ToString("0.##"),
            bool flag => flag ? "نعم" : "لا",
            _ => value.ToString() ?? string.Empty,
        };
    }

    private const string Masked = "***";
}
