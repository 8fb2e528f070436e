/*
 * Exercises ICompatibilityService over the seeded device models plus five inventory items that
 * StartAsync adds: four linked to models and one linked to none. Every test builds its own
 * provider and disposes it with await using. StartAsync also returns a map from item name to Id,
 * which tests pass as a string wherever the service wants a part id.
 */
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Services.Compatibility;
using Microsoft.Extensions.DependencyInjection;

namespace Dralarix.Tests.Compatibility;

/// <summary>
/// The compatibility page's service through AddDralarixServices, over the seeded models and four
/// linked items (a screen for iPhones, a battery for the Galaxy S21, a cover for both platforms
/// and a screen-change service) and one unlinked item.
/// </summary>
public class CompatibilityTests
{
    /// <summary>
    /// The seeded models are read into a name-to-Id map that Item looks up, so a linked model name
    /// missing from the seed throws KeyNotFoundException.
    /// </summary>
    private static async Task<(ServiceProvider Services, Dictionary<string, int> Items)> StartAsync()
    {
        var services = await TestHost.StartAsync();
        await using var uow = services.UnitOfWork();
        var models = (await uow.Repository<DeviceModel>().GetAllAsync()).ToDictionary(m => m.ModelName, m => m.Id);
        var items = new[]
        {
            Item("شاشة iPhone 13", ItemType.SparePart, "iPhone 13", "iPhone 13 Pro", "iPhone 14"),
            Item("بطارية Galaxy S21", ItemType.SparePart, "Galaxy S21", "Galaxy S21 FE"),
            Item("غطاء خلفي عام", ItemType.SparePart, "iPhone 13", "Galaxy S21"),
            Item("تبديل شاشة", ItemType.Service, "iPhone 13"),
            Item("كفر شفاف", ItemType.SparePart),
        };
        foreach (var item in items)
            await uow.Inventory.AddAsync(item);
        await uow.CommitAsync();
        // The item map is built after the commit, once every item has its Id.
        return (services, items.ToDictionary(i => i.ItemName, i => i.Id));

        InventoryItem Item(string name, ItemType type, params string[] linked) => new()
        {
            ItemCode = name, ItemName = name, ItemType = type, Quantity = 5,
            CompatibleModels = linked.Select(m => new ItemCompatibleModel { DeviceModelId = models[m] }).ToList()
        };
    }

    [Fact]
    public async Task The_page_lists_brands_and_parts_and_finds_a_parts_models_and_a_models_parts_page_by_page()
    {
        var (services, items) = await StartAsync();
        await using var _ = services;
        var compatibility = services.GetRequiredService<ICompatibilityService>();
        // Two resolutions give two different instances, so each paging test keeps the same
        // instance across its calls.
        Assert.NotSame(compatibility, services.GetRequiredService<ICompatibilityService>());

        // The categories come back Android first and iOS second, which is why index 1 is used for
        // iOS below.
        var categories = await compatibility.GetCategoriesAsync(includeServiceParts: false);
        Assert.Equal(["أندرويد", "iOS"], categories.Select(c => c.Name));
        var parts = await compatibility.GetPartsForCategoryAsync(categories[1].Id, includeServiceParts: false);
        // Only the iPhone screen and the shared back cover are listed for iOS. The service item is
        // left out because includeServiceParts is false, and the unlinked cover has no models.
        Assert.Equal(["شاشة iPhone 13", "غطاء خلفي عام"], parts.Select(p => p.Name));

        // Of the screen's three models, only iPhone 13 Pro matches "13 pro". The match names that
        // model, while Device still lists all three.
        var specific = Assert.Single(await compatibility.SearchSpecificAsync(categories[1].Id, parts[0].Id, "13 pro"));
        Assert.Equal(("شاشة iPhone 13", "iPhone 13 Pro"), (specific.DisplayName, specific.MatchingModel));
        Assert.Equal(["iPhone 13", "iPhone 13 Pro", "iPhone 14"], specific.Device.CompatibleModels);

        // A page size of 1 returns the first match and reports that the search is not finished.
        var first = await compatibility.SearchGlobalAsync("Galaxy S21", fresh: true, pageSize: 1);
        Assert.Equal(["بطارية Galaxy S21"], first.Matches.Select(m => m.DisplayName));
        Assert.False(first.IsFinished);
        // With fresh set to false, the search continues the same term, and Matches holds both
        // pages: the battery again, then the cover. Both match through Galaxy S21.
        var next = await compatibility.SearchGlobalAsync("Galaxy S21", fresh: false, pageSize: 1);
        Assert.Equal(["بطارية Galaxy S21", "غطاء خلفي عام"], next.Matches.Select(m => m.DisplayName));
        Assert.Equal(["Galaxy S21", "Galaxy S21"], next.Matches.Select(m => m.MatchingModel));
        Assert.True(next.IsFinished);
        Assert.Equal(items.Count - 1, next.ScannedCount);
    }

    [Theory]
    [InlineData("iphone13pro")]
    [InlineData(" IPHONE 13 PRO ")]
    public async Task A_model_is_found_whatever_the_case_and_spacing_of_the_term(string term)
    {
        var (services, items) = await StartAsync();
        await using var _ = services;
        var matches = await services.GetRequiredService<ICompatibilityService>()
            .SearchSpecificAsync(string.Empty, items["شاشة iPhone 13"].ToString(), term);
        Assert.Equal("iPhone 13 Pro", Assert.Single(matches).MatchingModel);
    }

    [Fact]
    public async Task An_unknown_term_finds_nothing_and_ends_the_paging()
    {
        var (services, items) = await StartAsync();
        await using var _ = services;
        var compatibility = services.GetRequiredService<ICompatibilityService>();

        Assert.Empty(await compatibility.SearchSpecificAsync(string.Empty, items["شاشة iPhone 13"].ToString(), "Nokia 3310"));
        var global = await compatibility.SearchGlobalAsync("Nokia 3310", fresh: true, pageSize: 60);
        Assert.Empty(global.Matches);
        Assert.True(global.IsFinished);
        // When nothing matches, the global search ends at once and sets the not-found status
        // message.
        Assert.Equal("لم يتم العثور على قطع متوافقة مع هذا الجهاز.", global.StatusMessage);
    }

    [Fact]
    public async Task A_category_limits_a_parts_models_to_its_platform_and_services_show_only_when_asked()
    {
        var (services, items) = await StartAsync();
        await using var _ = services;
        var compatibility = services.GetRequiredService<ICompatibilityService>();
        string cover = items["غطاء خلفي عام"].ToString();

        // The cover is linked to both iPhone 13 and Galaxy S21, so "iPhone" finds nothing under
        // Android and one match under iOS.
        Assert.Empty(await compatibility.SearchSpecificAsync(nameof(DevicePlatform.Android), cover, "iPhone"));
        Assert.Single(await compatibility.SearchSpecificAsync(nameof(DevicePlatform.iOS), cover, "iPhone"));
        // With includeServiceParts set to true, the service item joins the iOS parts.
        Assert.Contains("تبديل شاشة", (await compatibility.GetPartsForCategoryAsync(nameof(DevicePlatform.iOS), includeServiceParts: true)).Select(p => p.Name));
    }

    [Fact]
    public async Task Loading_more_of_another_term_starts_that_term_afresh()
    {
        var (services, _) = await StartAsync();
        await using var __ = services;
        var compatibility = services.GetRequiredService<ICompatibilityService>();

        await compatibility.SearchGlobalAsync("Galaxy S21", fresh: true, pageSize: 1);
        // Asking for more of a different term starts that term over, so the result holds only the
        // screen matched by iPhone 14 and none of the earlier Galaxy S21 page.
        var other = await compatibility.SearchGlobalAsync("iPhone 14", fresh: false, pageSize: 60);

        Assert.Equal(["شاشة iPhone 13"], other.Matches.Select(m => m.DisplayName));
    }
}
