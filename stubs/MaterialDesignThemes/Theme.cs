// Stand-in for the NuGet packages MaterialDesignThemes (PaletteHelper, Theme, BaseTheme,
// ThemeExtensions) and MaterialDesignColors (ColorPair), which are not served here.
// PaletteHelper.GetTheme reads these SolidColorBrush resources of Application.Current; SetTheme
// writes a new frozen brush under each key, so elements using them through DynamicResource
// follow. App.xaml should define all of them (light values); a missing key reads as the light
// default below and is created by the first SetTheme.
//   Theme.PrimaryLight  -> PrimaryHueLightBrush, PrimaryHueLightForegroundBrush
//   Theme.PrimaryMid    -> PrimaryHueMidBrush,   PrimaryHueMidForegroundBrush
//   Theme.PrimaryDark   -> PrimaryHueDarkBrush,  PrimaryHueDarkForegroundBrush
//   Theme.Background    -> MaterialDesignBackground
//   Theme.Paper         -> MaterialDesignPaper           (window/page background)
//   Theme.CardBackground-> MaterialDesignCardBackground
//   Theme.Body          -> MaterialDesignBody            (text)
//   Theme.BodyLight     -> MaterialDesignBodyLight       (secondary text)
//   Theme.Divider       -> MaterialDesignDivider
using System.Windows;
using System.Windows.Media;
using MaterialDesignColors;

namespace MaterialDesignColors
{
    /// <summary>A colour and the colour of text drawn on it.</summary>
    public struct ColorPair(Color color, Color? foregroundColor)
    {
        public Color Color { get; set; } = color;
        public Color? ForegroundColor { get; set; } = foregroundColor;
    }
}

namespace MaterialDesignThemes.Wpf
{
    public enum BaseTheme
    {
        Light,
        Dark
    }

    public class Theme
    {
        public ColorPair PrimaryLight { get; set; }
        public ColorPair PrimaryMid { get; set; }
        public ColorPair PrimaryDark { get; set; }
        public Color Background { get; set; }
        public Color Paper { get; set; }
        public Color CardBackground { get; set; }
        public Color Body { get; set; }
        public Color BodyLight { get; set; }
        public Color Divider { get; set; }
    }

    public static class ThemeExtensions
    {
        /// <summary>Dark when the background is dark, as the package decides it.</summary>
        public static BaseTheme GetBaseTheme(this Theme theme) => IsDark(theme.Background) ? BaseTheme.Dark : BaseTheme.Light;

        /// <summary>Sets the surface and text colours of the Material Design light or dark theme.</summary>
        public static void SetBaseTheme(this Theme theme, BaseTheme baseTheme)
        {
            var dark = baseTheme == BaseTheme.Dark;
            theme.Background = dark ? Argb(0xFF000000) : Argb(0xFFFFFFFF);
            theme.Paper = dark ? Argb(0xFF303030) : Argb(0xFFFAFAFA);
            theme.CardBackground = dark ? Argb(0xFF424242) : Argb(0xFFFFFFFF);
            theme.Body = dark ? Argb(0xDDFFFFFF) : Argb(0xDD000000);
            theme.BodyLight = dark ? Argb(0x89FFFFFF) : Argb(0x89000000);
            theme.Divider = dark ? Argb(0x1FFFFFFF) : Argb(0x1F000000);
        }

        /// <summary>Uses the colour as the mid primary, with lighter and darker shades and readable text on each.</summary>
        public static void SetPrimaryColor(this Theme theme, Color primaryColor)
        {
            theme.PrimaryLight = Pair(Blend(primaryColor, Colors.White, 0.3));
            theme.PrimaryMid = Pair(primaryColor);
            theme.PrimaryDark = Pair(Blend(primaryColor, Colors.Black, 0.3));
        }

        internal static ColorPair Pair(Color color) => new(color, IsDark(color) ? Colors.White : Colors.Black);

        internal static bool IsDark(Color c) => (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255 < 0.5;

        internal static Color Argb(uint v) => Color.FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);

        private static Color Blend(Color c, Color to, double amount) => Color.FromArgb(c.A,
            (byte)(c.R + (to.R - c.R) * amount), (byte)(c.G + (to.G - c.G) * amount), (byte)(c.B + (to.B - c.B) * amount));
    }

    /// <summary>Reads and writes the theme brushes in Application.Current.Resources (keys at the top of this file).</summary>
    public class PaletteHelper
    {
        public Theme GetTheme()
        {
            var light = new Theme();
            light.SetBaseTheme(BaseTheme.Light);
            light.SetPrimaryColor(ThemeExtensions.Argb(0xFF673AB7));
            return new Theme
            {
                PrimaryLight = ReadPair("PrimaryHueLight", light.PrimaryLight),
                PrimaryMid = ReadPair("PrimaryHueMid", light.PrimaryMid),
                PrimaryDark = ReadPair("PrimaryHueDark", light.PrimaryDark),
                Background = Read("MaterialDesignBackground", light.Background),
                Paper = Read("MaterialDesignPaper", light.Paper),
                CardBackground = Read("MaterialDesignCardBackground", light.CardBackground),
                Body = Read("MaterialDesignBody", light.Body),
                BodyLight = Read("MaterialDesignBodyLight", light.BodyLight),
                Divider = Read("MaterialDesignDivider", light.Divider),
            };
        }

        public void SetTheme(Theme theme)
        {
            WritePair("PrimaryHueLight", theme.PrimaryLight);
            WritePair("PrimaryHueMid", theme.PrimaryMid);
            WritePair("PrimaryHueDark", theme.PrimaryDark);
            Write("MaterialDesignBackground", theme.Background);
            Write("MaterialDesignPaper", theme.Paper);
            Write("MaterialDesignCardBackground", theme.CardBackground);
            Write("MaterialDesignBody", theme.Body);
            Write("MaterialDesignBodyLight", theme.BodyLight);
            Write("MaterialDesignDivider", theme.Divider);
        }

        private static Color Read(string key, Color fallback) =>
            Application.Current?.TryFindResource(key) is SolidColorBrush brush ? brush.Color : fallback;

        private static ColorPair ReadPair(string hue, ColorPair fallback) =>
            new(Read(hue + "Brush", fallback.Color), Read(hue + "ForegroundBrush", fallback.ForegroundColor ?? Colors.White));

        private static void Write(string key, Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            Application.Current.Resources[key] = brush;
        }

        private static void WritePair(string hue, ColorPair pair)
        {
            Write(hue + "Brush", pair.Color);
            Write(hue + "ForegroundBrush", pair.ForegroundColor ?? ThemeExtensions.Pair(pair.Color).ForegroundColor!.Value);
        }
    }
}
