namespace Dralarix.WPF.Navigation;

/// <summary>
/// صفحة تملك مربع بحث: عند Ctrl+F يُرسل FocusSearchMessage فيأخذ مربع البحث التركيز.
/// </summary>
public interface ISearchHost
{
}
