using Dralarix.Core.Models.Compatibility;

namespace Dralarix.Services.Compatibility;

/// <summary>
/// محفظة التوافق: التصنيفات، قطع التصنيف، البحث بالقطعة، والبحث العام على دفعات.
/// </summary>
public interface ICompatibilityService
{
    /// <summary>
    /// Categories holding at least one part; includeServiceParts counts service items as parts too.
    /// </summary>
    Task<IReadOnlyList<CompatibilityCategory>> GetCategoriesAsync(bool includeServiceParts, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<CompatibilityPart>> GetPartsForCategoryAsync(string categoryId, bool includeServiceParts, CancellationToken cancellationToken = default);

    /// <summary>
    /// The part's models in the category (all of its models when categoryId is empty) that match the term.
    /// </summary>
    Task<IReadOnlyList<CompatibilityMatchResult>> SearchSpecificAsync(string categoryId, string partId, string term, CancellationToken cancellationToken = default);

    /// <summary>
    /// Every part with a model matching the term, pageSize more per call. fresh restarts the scan;
    /// otherwise the next page is added and the whole set so far is returned.
    /// </summary>
    Task<GlobalSearchResult> SearchGlobalAsync(string term, bool fresh, int pageSize, CancellationToken cancellationToken = default);
}
