/*
 * Lists, adds and deletes device models, the last two by platform and name or by ID. It also
 * reports item–model compatibility as a map from integer IDs to lists of IDs.
 */
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;

namespace Dralarix.Core.Interfaces;

public interface IDeviceModelService
{
    Task<IReadOnlyList<DeviceModel>> GetAllAsync(CancellationToken cancellationToken = default);

    Task<DeviceModel> AddAsync(DevicePlatform platform, string modelName, CancellationToken cancellationToken = default);

    Task DeleteAsync(int modelId, CancellationToken cancellationToken = default);

    Task<IReadOnlyDictionary<int, IReadOnlyList<int>>> GetCompatibilityAsync(CancellationToken cancellationToken = default);
}
