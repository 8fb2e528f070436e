namespace Dralarix.WPF.Navigation;

/// <summary>واجهة اختيارية لعرض أو نموذج يحتاج تهيئة عند كل تنقل إليه.</summary>
public interface INavigationAware
{
    /// <summary>
    /// Called on every navigation to this view, not only the first; parameter may be null.
    /// </summary>
    void OnNavigatedTo(object? parameter);
}
