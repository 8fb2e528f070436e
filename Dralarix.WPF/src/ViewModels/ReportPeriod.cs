using Dralarix.Core.Entities;
using Dralarix.Core.Models;

namespace Dralarix.WPF.ViewModels;

/// <summary>الفترات الجاهزة المُستخدمة في تبويبات التقارير.</summary>
public enum ReportPeriod
{
    Today,
    ThisWeek,
    ThisMonth,
    ThisYear,
    /// <summary>
    /// Custom means the range is picked by the user instead of being preset.
    /// </summary>
    Custom
}
