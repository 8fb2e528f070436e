/*
 * Switches the app between light and dark by reading colors with a mode suffix from the
 * application resources. These colors are applied to the Material Design palette, and the custom
 * App brushes are pointed at the chosen mode.
 */
using MaterialDesignColors;
using MaterialDesignThemes.Wpf;
using System.Windows;
using System.Windows.Media;

namespace Dralarix.WPF.Infrastructure;

public class ThemeService : IThemeService
{
    private readonly PaletteHelper _paletteHelper = new();

    public bool IsDark => _paletteHelper.GetTheme().GetBaseTheme() == BaseTheme.Dark;

    private static readonly string[] SurfaceKeys =
        ["Background", "Surface", "SurfaceAlt", "Border", "Text", "TextMuted"];

    public void SetDark(bool isDark)
    {
        var mode = isDark ? "Dark" : "Light";
        var resources = Application.Current.Resources;

        // Switch the Material Design base theme and primary accent.
        var theme = _paletteHelper.GetTheme();
        theme.SetBaseTheme(isDark ? BaseTheme.Dark : BaseTheme.Light);
        // The resources must contain Primary.Light/Dark and App.*.Light/Dark colors; a missing key
        // returns null and the unboxing cast throws.
        theme.SetPrimaryColor((Color)resources[$"Primary.{mode}"]);
        theme.Background = (Color)resources[$"App.Surface.{mode}"];
        _paletteHelper.SetTheme(theme);

        // Repoint the custom brushes at the chosen mode.
        foreach (var key in SurfaceKeys)
        {
            // Replacing the App.{key} entries with new frozen brushes lets elements that reference
            // these keys dynamically pick up the new mode.
            var brush = new SolidColorBrush((Color)resources[$"App.{key}.{mode}"]);
            brush.Freeze();
            resources[$"App.{key}"] = brush;
        }
    }
}
