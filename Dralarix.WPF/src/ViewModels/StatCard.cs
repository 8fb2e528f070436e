using CommunityToolkit.Mvvm.ComponentModel;
using MaterialDesignThemes.Wpf;
using Dralarix.Core.Enums;

namespace Dralarix.WPF.ViewModels;

/// <summary>
/// بطاقة إحصائية في شاشة الرئيسية. عدد الأجهزة قابل للملاحظة حتى يحدّث
/// تحديث القوائم الحية العدد تلقائيًا بمجرد أن تحمَّل تلك القائمة.
/// </summary>
public partial class StatCard : ObservableObject
{
    /// <summary>
    /// Held as a string so the view binds it directly; it starts at "0" until the live list loads
    /// and sets the count.
    /// </summary>
    [ObservableProperty]
    private string _value = "0";

    /// <summary>
    /// Status defaults to null for cards that count no single device status.
    /// </summary>
    public StatCard(string title, PackIconKind icon, string accentKey, DeviceStatus? status = null)
    {
        Title = title;
        Icon = icon;
        AccentKey = accentKey;
        Status = status;
    }

    public string Title { get; }

    public PackIconKind Icon { get; }

    /// <summary>مفتاح لون الخلفية المائلة (مورد في XAML) مثل <c>CardBlueGradient</c>.</summary>
    public string AccentKey { get; }

    /// <summary>حالة الجهاز التي تحصيها هذه البطاقة — <c>null</c> لغير الحالية.</summary>
    public DeviceStatus? Status { get; }
}
