/*
 * Keeps the list of device models and reads which models each inventory item fits. Every public
 * method opens its own unit of work from the factory and disposes it when it finishes, so calls
 * share no repository state. Adding and deleting first check the current session's rights, and
 * only those two methods call CommitAsync.
 */
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;

namespace Dralarix.Services.Inventory;

/// <summary>
/// إدارة موديلات الأجهزة وتوافقها مع أصناف المخزون.
/// </summary>
public class DeviceModelService : IDeviceModelService
{
    /// <summary>
    /// The limit applies after runs of spaces are collapsed, so extra padding in the input does not
    /// count toward it.
    /// </summary>
    private const int MaxNameLength = 100;

    private readonly Func<IUnitOfWork> _unitOfWorkFactory;
    private readonly IUserSession _session;

    public DeviceModelService(Func<IUnitOfWork> unitOfWorkFactory, IUserSession session)
    {
        _unitOfWorkFactory = unitOfWorkFactory;
        _session = session;
    }

    public async Task<IReadOnlyList<DeviceModel>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        await using var unitOfWork = _unitOfWorkFactory();
        var models = await unitOfWork.Repository<DeviceModel>().GetAllAsync(cancellationToken);
        // Sorting happens in memory, by platform enum value and then by name, so the order does
        // not depend on how the repository returns rows.
        return models.OrderBy(m => m.Platform).ThenBy(m => m.ModelName).ToList();
    }

    public async Task<DeviceModel> AddAsync(
        DevicePlatform platform, string modelName, CancellationToken cancellationToken = default)
    {
        // Either inventory-editing or order-adding rights are enough here, while deletion below
        // requires inventory-editing rights alone.
        _session.Demand(u => u.CanEditInventory || u.CanAddOrder, "إضافة الموديلات");

        // Collapses runs of spaces and trims the ends, so "  iPhone   15  " becomes "iPhone 15";
        // input made only of spaces becomes empty and fails the length check below.
        var name = string.Join(' ', modelName.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // All is rejected because a stored model needs one specific platform.
        if (platform == DevicePlatform.All)
            throw new BusinessRuleException("اختر نظام الموديل (Apple أو Android)");
        if (name.Length == 0)
            throw new BusinessRuleException("أدخل اسم الموديل");
        if (name.Length > MaxNameLength)
            throw new BusinessRuleException($"اسم الموديل لا يتجاوز {MaxNameLength} حرفاً");

        await using var unitOfWork = _unitOfWorkFactory();
        var models = unitOfWork.Repository<DeviceModel>();

        // رفض التكرار (غير حساس لحالة الأحرف والمسافات الزائدة):
        var duplicate = (await models.GetAllAsync(cancellationToken))
            .FirstOrDefault(m => string.Equals(m.ModelName.Trim(), name, StringComparison.OrdinalIgnoreCase));
        // Stored names are only trimmed before the comparison, not space-collapsed, and the check
        // loads the whole table into memory.
        if (duplicate is not null)
            throw new BusinessRuleException($"الموديل ({duplicate.ModelName}) مسجل مسبقاً");

        var model = new DeviceModel { Platform = platform, ModelName = name };
        await models.AddAsync(model, cancellationToken);
        await unitOfWork.CommitAsync(cancellationToken);
        return model;
    }

    public async Task DeleteAsync(int modelId, CancellationToken cancellationToken = default)
    {
        _session.Demand(u => u.CanEditInventory, "حذف الموديلات");

        await using var unitOfWork = _unitOfWorkFactory();
        var models = unitOfWork.Repository<DeviceModel>();
        // A missing id raises a business-rule error instead of returning quietly.
        var model = await models.GetByIdAsync(modelId, cancellationToken)
            ?? throw new BusinessRuleException("الموديل لم يعد موجوداً");

        models.Remove(model);
        await unitOfWork.CommitAsync(cancellationToken);
    }

    public async Task<IReadOnlyDictionary<int, IReadOnlyList<int>>> GetCompatibilityAsync(
        CancellationToken cancellationToken = default)
    {
        await using var unitOfWork = _unitOfWorkFactory();
        var links = await unitOfWork.Repository<ItemCompatibleModel>().GetAllAsync(cancellationToken);
        // Maps item id to compatible model ids; links (5,1), (5,3) and (8,1) give {5: [1,3], 8:
        // [1]}. Items with no links get no key, so callers must read a missing key as "no models".
        return links.GroupBy(l => l.ItemId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<int>)g.Select(l => l.DeviceModelId).ToList());
    }
}
