using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models.Compatibility;

namespace Dralarix.Services.Compatibility;

/// <summary>
/// محفظة التوافق من بيانات المحل: كل صنف مخزون مربوط بموديلات (ItemCompatibleModel) قطعةٌ،
/// وموديلاته هي الموديلات المتوافقة معها، والتصنيف هو نظام الموديل. One instance per page,
/// because the global search keeps the term's results between pages.
/// </summary>
public class CompatibilityService : ICompatibilityService
{
    private readonly Func<IUnitOfWork> _unitOfWorkFactory;

    // The global search in progress: its term, the parts it goes through, how far it got and what matched.
    private string? _globalTerm;
    private List<CompatibilityDevice> _globalDevices = new();
    private readonly List<CompatibilityMatchResult> _globalMatches = new();
    private int _globalScanned;

    public CompatibilityService(Func<IUnitOfWork> unitOfWorkFactory)
    {
        _unitOfWorkFactory = unitOfWorkFactory;
    }

    public async Task<IReadOnlyList<CompatibilityCategory>> GetCategoriesAsync(
        bool includeServiceParts, CancellationToken cancellationToken = default)
    {
        var parts = await LoadPartsAsync(cancellationToken);
        return parts.Where(p => includeServiceParts || !p.Item.IsService)
            .SelectMany(p => p.Models).Select(m => m.Platform).Distinct().Order()
            .Select(p => new CompatibilityCategory { Id = p.ToString(), Name = p.ToLabel() })
            .ToList();
    }

    public async Task<IReadOnlyList<CompatibilityPart>> GetPartsForCategoryAsync(
        string categoryId, bool includeServiceParts, CancellationToken cancellationToken = default)
    {
        var parts = await LoadPartsAsync(cancellationToken);
        return parts.Where(p => (includeServiceParts || !p.Item.IsService) && p.Models.Any(m => InCategory(m, categoryId)))
            .Select(p => new CompatibilityPart { Id = p.Item.Id.ToString(), Name = p.Item.ItemName })
            .ToList();
    }

    public async Task<IReadOnlyList<CompatibilityMatchResult>> SearchSpecificAsync(
        string categoryId, string partId, string term, CancellationToken cancellationToken = default)
    {
        var parts = await LoadPartsAsync(cancellationToken);
        var devices = parts.Where(p => p.Item.Id.ToString() == partId)
            .Select(p => ToDevice(p.Item, p.Models.Where(m => InCategory(m, categoryId))));
        return CompatibilityHelper.MatchDevices(devices, term, d => d.Name);
    }

    public async Task<GlobalSearchResult> SearchGlobalAsync(
        string term, bool fresh, int pageSize, CancellationToken cancellationToken = default)
    {
        // A next page for another term than the one in progress starts that term afresh.
        if (fresh || term != _globalTerm)
        {
            var parts = await LoadPartsAsync(cancellationToken);
            _globalTerm = term;
            _globalDevices = parts.Select(p => ToDevice(p.Item, p.Models)).ToList();
            _globalMatches.Clear();
            _globalScanned = 0;
        }

        // A batch no longer than the matches still wanted can't overshoot the page.
        int found = 0;
        while (found < pageSize && _globalScanned < _globalDevices.Count)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var batch = _globalDevices.Skip(_globalScanned).Take(pageSize - found).ToList();
            var matches = CompatibilityHelper.MatchDevices(batch, term, d => d.Name);
            _globalMatches.AddRange(matches);
            found += matches.Count;
            _globalScanned += batch.Count;
        }

        bool finished = _globalScanned >= _globalDevices.Count;
        return new GlobalSearchResult
        {
            Matches = _globalMatches.ToList(),
            ScannedCount = _globalScanned,
            IsFinished = finished,
            StatusMessage = _globalMatches.Count == 0 && finished
                ? "لم يتم العثور على قطع متوافقة مع هذا الجهاز."
                : finished
                    ? $"{_globalMatches.Count} قطعة متوافقة"
                    : $"{_globalMatches.Count} قطعة متوافقة حتى الآن (تم فحص {_globalScanned} من {_globalDevices.Count})"
        };
    }

    private static bool InCategory(DeviceModel model, string categoryId)
        => categoryId.Length == 0 || model.Platform.ToString() == categoryId;

    private static CompatibilityDevice ToDevice(InventoryItem item, IEnumerable<DeviceModel> models)
        => new() { Name = item.ItemName, CompatibleModels = models.Select(m => m.ModelName).ToList() };

    /// <summary>
    /// Items with at least one linked model, by name, each with its models by name.
    /// </summary>
    private async Task<List<(InventoryItem Item, List<DeviceModel> Models)>> LoadPartsAsync(CancellationToken cancellationToken)
    {
        await using var unitOfWork = _unitOfWorkFactory();
        var models = (await unitOfWork.Repository<DeviceModel>().GetAllAsync(cancellationToken)).ToDictionary(m => m.Id);
        var links = (await unitOfWork.Repository<ItemCompatibleModel>().GetAllAsync(cancellationToken)).ToLookup(l => l.ItemId);
        var items = await unitOfWork.Inventory.GetAllAsync(cancellationToken);
        return items.Where(i => links.Contains(i.Id))
            .OrderBy(i => i.ItemName).ThenBy(i => i.Id)
            .Select(i => (i, links[i.Id].Select(l => models[l.DeviceModelId]).OrderBy(m => m.ModelName).ToList()))
            .ToList();
    }
}
