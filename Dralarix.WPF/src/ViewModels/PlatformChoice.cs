using Dralarix.Core.Enums;

namespace Dralarix.WPF.ViewModels;

/// <summary>
/// Picklist entry for the device-system selector.
/// </summary>
/// <param name="Platform">Platform enum value.</param>
/// <param name="Title">Label shown.</param>
public record PlatformChoice(DevicePlatform Platform, string Title)
{
    /// <summary>The device-system picklist.</summary>
    public static IReadOnlyList<PlatformChoice> DeviceSystems { get; } = new PlatformChoice[]
    {
        new(DevicePlatform.iOS, "Apple"),
        new(DevicePlatform.Android, "Android"),
        new(DevicePlatform.Windows, "ويندوز"),
        new(DevicePlatform.Mac, "ماك")
    };

    /// <summary>Returns the picklist title of a platform, or its enum label when it is not listed.</summary>
    public static string TitleOf(DevicePlatform platform)
        => DeviceSystems.FirstOrDefault(p => p.Platform == platform)?.Title
           ?? platform.ToLabel();
}
