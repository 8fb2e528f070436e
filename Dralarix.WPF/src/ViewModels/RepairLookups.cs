using CommunityToolkit.Mvvm.ComponentModel;
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;

namespace Dralarix.WPF.ViewModels;

/// <summary>قيم فترات الضمان الشائعة في محلات الهواتف والإلكترونيات (تظل حراً قابل للتعديل).</summary>
public static class WarrantyPresets
{
    /// <summary>
    /// Display strings only; the order here is the order shown to the user.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = new[]
    {
        "بدون ضمان", "أسبوع", "أسبوعين", "شهر", "3 أشهر", "6 أشهر", "سنة"
    };
}

/// <summary>خيار فني في قوائم الاختيار؛ Id فارغ يعني «غير محدد».</summary>
public record TechnicianOption(int? Id, string Name);

/// <summary>خيار موديل مع علم لتحديده في تسجيل جهاز.</summary>
public partial class ModelChoice : ObservableObject
{
    /// <summary>
    /// Id, Name and Platform read through to the wrapped model on each access rather than copying
    /// its values.
    /// </summary>
    public ModelChoice(DeviceModel model) => Model = model;

    public DeviceModel Model { get; }
    public int Id => Model.Id;
    public string Name => Model.ModelName;
    public DevicePlatform Platform => Model.Platform;
    public string PlatformTitle => PlatformChoice.TitleOf(Model.Platform);

    /// <summary>
    /// Selection state lives on the wrapper, so the same DeviceModel can be selected in one list
    /// without affecting others.
    /// </summary>
    [ObservableProperty] private bool _isSelected;
}
