namespace Dralarix.Core.Enums;

/// <summary>نوع عمولة الفني — يحدّد كيف تُفسَّر قيمة CommissionValue.</summary>
public enum CommissionType
{
    /// <summary>نسبة مئوية من صافي الربح (الإجمالي − التكلفة).</summary>
    Percentage = 0,

    /// <summary>مبلغ ثابت لكل جهاز مسلّم.</summary>
    FixedAmount = 1,
}
