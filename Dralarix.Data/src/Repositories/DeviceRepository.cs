using Microsoft.EntityFrameworkCore;
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;
using Dralarix.Data.Context;

namespace Dralarix.Data.Repositories;

/// <summary>
/// Device/work-order storage. Every repo-returned entity is decorated
/// via <c>WithLedgerAsync</c> with the payments stored in
/// <c>DevicePayments</c> — the single payment store — so nothing
/// downstream re-sums a raw <c>Payments</c> list.
/// </summary>
public class DeviceRepository : GenericRepository<DeviceOrder>, IDeviceRepository
{
    /// <summary>
    /// Search terms shorter than this must match exactly (by phone or
    /// barcode): single digits like "1" would otherwise hit any
    /// phone/name containing them and sweep in thousands of rows.
    /// </summary>
    private const int MinPartialNumberLength = 4;

    public DeviceRepository(AppDbContext context) : base(context) { }

    public async Task<IReadOnlyList<DeviceOrder>> SearchAsync(
        DeviceFilter filter,
        CancellationToken cancellationToken = default)
    {
        // Split query loads Lines in a separate round trip. A single JOIN would repeat every
        // device row once per line.
        var query = Set
            .AsNoTracking()
            .Include(d => d.DeviceType)
            .Include(d => d.Technician)
            .Include(d => d.Lines)
            .AsSplitQuery();

        if (filter.Status.HasValue)
        {
            // Copying into locals lets EF send the values as query parameters instead of reading
            // them off the filter object.
            var status = filter.Status.Value;
            query = query.Where(d => d.Status == status);
        }

        if (filter.DeviceTypeId.HasValue)
        {
            var typeId = filter.DeviceTypeId.Value;
            query = query.Where(d => d.DeviceTypeId == typeId);
        }

        if (filter.FromDate.HasValue)
        {
            // The time part is dropped, so FromDate covers its entire day from midnight.
            var from = filter.FromDate.Value.Date;
            query = query.Where(d => d.ReceivedAt >= from);
        }

        if (filter.ToDate.HasValue)
        {
            // ToDate is inclusive of the whole day. A ToDate of the 5th at 14:30 becomes "before
            // the 6th at 00:00", so evening rows on the 5th still match.
            var toExclusive = filter.ToDate.Value.Date.AddDays(1);
            query = query.Where(d => d.ReceivedAt < toExclusive);
        }

        var search = filter.Search?.Trim();
        if (!string.IsNullOrEmpty(search))
        {
            var hasId = int.TryParse(search, out var id);
            // short numbers must match exactly by phone/barcode —
            // "1" would otherwise hit every phone/name containing a
            // digit and pull thousands of unrelated rows
            var matchPartial = !hasId || search.Length >= MinPartialNumberLength;
            // With "12" only Barcode, Id or InvoiceId can match. With "12345" the name, phone and
            // device-name substring tests also apply, and so do the Id and InvoiceId tests. With
            // "abc" TryParse fails, so id stays 0 and only the substring and barcode tests apply.
            query = query.Where(d =>
                (matchPartial &&
                 (d.CustomerName.Contains(search) ||
                  d.CustomerPhone.Contains(search) ||
                  d.DeviceName.Contains(search))) ||
                d.Barcode == search ||
                (hasId && (d.Id == id || d.InvoiceId == id)));
        }

        var devices = await query
            .OrderByDescending(d => d.Id)
            .ToListAsync(cancellationToken);

        await FillImageCountsAsync(devices, cancellationToken);

        return await WithLedgerAsync(devices, cancellationToken);
    }

    /// <summary>
    /// Fills the computed <see cref="DeviceOrder.ImageCount"/> for all
    /// of the given devices from ONE grouped count query over the
    /// <c>DeviceImages</c> table, instead of loading the image
    /// payloads just to count them.
    /// </summary>
    private async Task FillImageCountsAsync(
        List<DeviceOrder> devices,
        CancellationToken cancellationToken)
    {
        if (devices.Count == 0)
        {
            return;
        }

        // One grouped count returns only ids and numbers, never image payloads.
        var counts = await Context.DeviceImages
            .AsNoTracking()
            .GroupBy(i => i.DeviceId)
            .Select(g => new { DeviceId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.DeviceId, x => x.Count, cancellationToken);

        foreach (var device in devices)
        {
            // Devices with no image rows get 0.
            device.ImageCount = counts.GetValueOrDefault(device.Id);
        }
    }

    public async Task<IReadOnlyList<DeviceOrder>> GetRecentAsync(
        int count,
        CancellationToken cancellationToken = default)
    {
        // Take(count) after ordering by Id descending gives the newest devices first.
        var devices = await Set
            .AsNoTracking()
            .Include(d => d.Technician)
            .OrderByDescending(d => d.Id)
            .Take(count)
            .ToListAsync(cancellationToken);

        return await WithLedgerAsync(devices, cancellationToken);
    }

    /// <summary>
    /// The aggregate load — type, technician, payments, lines and the
    /// stock movements with their items. The paid total comes from
    /// <c>DevicePayments</c> via WithLedgerAsync.
    /// </summary>
    public async Task<DeviceOrder?> GetWithDetailsAsync(
        int id,
        CancellationToken cancellationToken = default)
    {
        var device = await Set
            .Include(d => d.DeviceType)
            .Include(d => d.Technician)
            .Include(d => d.Payments)
            .Include(d => d.Lines)
            .Include(d => d.StockMovements)
                .ThenInclude(m => m.Item)
            .FirstOrDefaultAsync(d => d.Id == id, cancellationToken);

        return await WithLedgerAsync(device, cancellationToken);
    }

    public async Task<DeviceOrder?> GetByBarcodeAsync(
        string barcode,
        CancellationToken cancellationToken = default)
    {
        var device = await Set
            .FirstOrDefaultAsync(d => d.Barcode == barcode, cancellationToken);

        return await WithLedgerAsync(device, cancellationToken);
    }

    /// <summary>
    /// Recent devices not yet confirmed as persisted in the cloud:
    /// not cloud-synced and either already tracked or received since
    /// <paramref name="createdSince"/>, newest first.
    /// </summary>
    public async Task<IReadOnlyList<DeviceOrder>> GetUnsyncedAsync(
        DateTime createdSince,
        int take,
        CancellationToken cancellationToken = default)
    {
        // Devices that already carry a TrackingId are included whatever their age. Untracked ones
        // must be received on or after createdSince.
        var devices = await Set
            .Include(d => d.DeviceType)
            .Where(d =>
                !d.IsCloudSynced
                && (d.TrackingId != null || d.ReceivedAt >= createdSince))
            .OrderByDescending(d => d.Id)
            .Take(take)
            .ToListAsync(cancellationToken);

        return await WithLedgerAsync(devices, cancellationToken);
    }

    // ======== DEVICE PAYMENTS ========

    /// <summary>
    /// Total paid against a device — the single authoritative sum of
    /// the <c>DevicePayments</c> rows.
    /// </summary>
    public async Task<decimal> GetPaidAmountAsync(
        int deviceId,
        CancellationToken cancellationToken = default)
    {
        // The cast to decimal? lets SQL SUM over zero rows come back as null instead of throwing.
        // The result is then mapped to 0.
        var total = await Context.Payments
            .AsNoTracking()
            .Where(p => p.DeviceId == deviceId)
            .SumAsync(p => (decimal?)p.Amount, cancellationToken);
        return total ?? 0m;
    }

    // Devices aggregate: the plain entity, no extra Includes.
    public override async Task<DeviceOrder?> GetByIdAsync(
        int id,
        CancellationToken cancellationToken = default)
    {
        var entity = await Set.FirstOrDefaultAsync(d => d.Id == id, cancellationToken);
        return await WithLedgerAsync(entity, cancellationToken);
    }

    public override async Task<IReadOnlyList<DeviceOrder>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        // Base results are decorated with the paid total here, as are the other overrides, so no
        // caller sees an undecorated device.
        var list = await base.GetAllAsync(cancellationToken);
        return await WithLedgerAsync(list, cancellationToken);
    }

    public override async Task<IReadOnlyList<DeviceOrder>> FindAsync(
        System.Linq.Expressions.Expression<Func<DeviceOrder, bool>> predicate,
        CancellationToken cancellationToken = default)
    {
        var list = await base.FindAsync(predicate, cancellationToken);
        return await WithLedgerAsync(list, cancellationToken);
    }

    public override async Task<IReadOnlyList<DeviceOrder>> FindTrackedAsync(
        System.Linq.Expressions.Expression<Func<DeviceOrder, bool>> predicate,
        CancellationToken cancellationToken = default)
    {
        var list = await base.FindTrackedAsync(predicate, cancellationToken);
        return await WithLedgerAsync(list, cancellationToken);
    }

    public override async Task<DeviceOrder?> FirstOrDefaultAsync(
        System.Linq.Expressions.Expression<Func<DeviceOrder, bool>> predicate,
        CancellationToken cancellationToken = default)
    {
        var entity = await base.FirstOrDefaultAsync(predicate, cancellationToken);
        return await WithLedgerAsync(entity, cancellationToken);
    }

    /// <summary>
    /// Single place payments are decorated onto a device: the paid
    /// total from <c>DevicePayments</c> is applied via
    /// <c>ApplyPayments</c>. EVERY repo-returned device path routes
    /// through here.
    /// </summary>
    private async Task<DeviceOrder?> WithLedgerAsync(DeviceOrder? device, CancellationToken cancellationToken)
    {
        if (device is null)
        {
            return null;
        }
        // A single device costs one extra SUM query. Lists use the batched overload instead.
        device.ApplyPayments(await GetPaidAmountAsync(device.Id, cancellationToken));
        return device;
    }

    private async Task<IReadOnlyList<DeviceOrder>> WithLedgerAsync(
        IReadOnlyList<DeviceOrder> devices,
        CancellationToken cancellationToken)
    {
        // An empty page returns as-is, so no query runs for an empty id list.
        if (devices.Count == 0)
        {
            return devices;
        }

        // batched, not per-device — one DevicePayments query for the
        // whole page instead of an N-query storm inside the loop
        var ids = devices.Select(d => d.Id).ToList();
        // Every group has at least one row, so Sum here is never over an empty set. Devices with
        // no payments get no entry and fall back to 0 below.
        var paid = await Context.Payments
            .AsNoTracking()
            .Where(p => ids.Contains(p.DeviceId))
            .GroupBy(p => p.DeviceId)
            .Select(g => new { DeviceId = g.Key, Amount = g.Sum(p => p.Amount) })
            .ToDictionaryAsync(x => x.DeviceId, x => x.Amount, cancellationToken);

        foreach (var device in devices)
        {
            // ApplyPayments receives 0 for a device without payments, so it is never skipped.
            device.ApplyPayments(paid.GetValueOrDefault(device.Id));
        }

        return devices;
    }

    // Devices are soft-deleted
    public override void Remove(DeviceOrder entity)
    {
        entity.IsDeleted = true;
        // ??= keeps the first deletion time if Remove is called again on an already-deleted
        // device.
        entity.DeletedAt ??= DateTime.Now;
        // Update attaches a detached entity and marks all its columns modified, so the soft-delete
        // flag is written by the next save.
        Set.Update(entity);
    }

    public override void RemoveRange(IEnumerable<DeviceOrder> entities)
    {
        foreach (var entity in entities)
        {
            // Each entity goes through the single-item soft delete, so no row is physically
            // removed.
            Remove(entity);
        }
    }

    /// <summary>
    /// All recorded distinct customers, most recent first, without
    /// materialising every device row.
    /// </summary>
    public async Task<IReadOnlyList<CustomerInfo>> GetCustomersAsync(
        int maxCount,
        CancellationToken cancellationToken = default)
    {
        // Grouping is by the name+phone pair. The same name with two phone numbers yields two
        // customers, while null and empty names are excluded.
        var grouped = Set
            .AsNoTracking()
            .Where(d => d.CustomerName != null && d.CustomerName != "")
            .GroupBy(d => new { d.CustomerName, d.CustomerPhone });

        var rows = await grouped
            .Select(g => new
            {
                g.Key.CustomerName,
                g.Key.CustomerPhone,
                LastId = g.Max(d => d.Id)
            })
            .OrderByDescending(c => c.LastId)
            .Take(maxCount)
            .ToListAsync(cancellationToken);

        // Projection to CustomerInfo happens after materialisation, keeping the SQL to a plain
        // grouped select.
        return rows
            .Select(c => new CustomerInfo(c.CustomerName, c.CustomerPhone))
            .ToList();
    }

    public async Task<int> GetNextIdAsync(CancellationToken cancellationToken = default)
    {
        // IgnoreQueryFilters makes rows hidden by any global filter still count toward the
        // maximum. On an empty table the result is 1.
        var last = await Set.IgnoreQueryFilters().MaxAsync(d => (int?)d.Id, cancellationToken);
        return (last ?? 0) + 1;
    }

    /// <summary>
    /// The Home-dashboard tiles: one grouped status count plus the sum
    /// of all payments recorded today (by payment date).
    /// </summary>
    public async Task<DashboardStats> GetDashboardStatsAsync(
        CancellationToken cancellationToken = default)
    {
        // One grouped query gives all status counts. Total is their sum, covering every status,
        // including ones without a tile.
        var counts = await Set
            .AsNoTracking()
            .GroupBy(d => d.Status)
            .Select(g => new { Status = g.Key, Count = g.Count() })
            .ToListAsync(cancellationToken);

        // A status with no rows is absent from counts and sums to 0. Sum also copes if a status
        // appeared twice.
        var count = (DeviceStatus s) => counts.Where(c => c.Status == s).Sum(c => c.Count);

        // DateTime.Today is local midnight, so "today" follows the machine's clock and time zone.
        // The upper bound is exclusive.
        var todayStart = DateTime.Today;
        var tomorrowStart = todayStart.AddDays(1);
        var paidToday = await Context.Payments
            .AsNoTracking()
            .Where(p => p.PaymentDate >= todayStart && p.PaymentDate < tomorrowStart)
            .SumAsync(p => (decimal?)p.Amount, cancellationToken) ?? 0m;

        return new DashboardStats(
            TotalDevices: counts.Sum(c => c.Count),
            InspectionCount: count(DeviceStatus.Inspection),
            InProgressCount: count(DeviceStatus.InProgress),
            RepairedCount: count(DeviceStatus.Repaired),
            CancelledCount: count(DeviceStatus.Cancelled),
            DeliveredCount: count(DeviceStatus.Delivered),
            TodayIncome: paidToday);
    }
}
