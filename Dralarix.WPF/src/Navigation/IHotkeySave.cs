namespace Dralarix.WPF.Navigation;

/// <summary>
/// عرض يدعم الحفظ عبر اختصار لوحة المفاتيح.
/// </summary>
public interface IHotkeySave
{
    /// <summary>
    /// Called when the save keyboard shortcut is pressed while this view is the active one.
    /// </summary>
    void SaveFromHotkey();
}
