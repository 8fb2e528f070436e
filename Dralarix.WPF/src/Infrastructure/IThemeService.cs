/*
 * Reads and sets whether the application uses a dark theme.
 */
namespace Dralarix.WPF.Infrastructure;

public interface IThemeService
{
    bool IsDark { get; }
    void SetDark(bool isDark);
}
