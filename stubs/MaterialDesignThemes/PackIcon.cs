// Stand-in for the NuGet package MaterialDesignThemes (PackIcon), which is not served here.
// Draws the Material Design Icons path of its Kind (see PackIconKind.cs) in Foreground, scaled
// into its size less Padding; 16x16 unless Width/Height are set, as in the package.
// XAML: xmlns:md="http://materialdesigninxaml.net/winfx/xaml/themes", <md:PackIcon Kind="Wrench"/>.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]
[assembly: XmlnsPrefix("http://materialdesigninxaml.net/winfx/xaml/themes", "md")]

namespace MaterialDesignThemes.Wpf;

public class PackIcon : Control
{
    private static readonly Dictionary<PackIconKind, Geometry> Geometries = [];

    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
            new FrameworkPropertyMetadata(default(PackIconKind), FrameworkPropertyMetadataOptions.AffectsRender));

    static PackIcon()
    {
        WidthProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(16.0));
        HeightProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(16.0));
        FocusableProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(false));
        IsTabStopProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(false));
        // Redraw when the brushes are replaced (e.g. a DynamicResource brush swapped by SetTheme).
        ForegroundProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(Redraw));
        BackgroundProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(Redraw));
        PaddingProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(Redraw));
    }

    public PackIconKind Kind
    {
        get => (PackIconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    private static void Redraw(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((UIElement)d).InvalidateVisual();

    protected override void OnRender(DrawingContext dc)
    {
        var size = RenderSize;
        if (Background is not null)
            dc.DrawRectangle(Background, null, new Rect(size));

        var pad = Padding;
        var width = Math.Max(0, size.Width - pad.Left - pad.Right);
        var height = Math.Max(0, size.Height - pad.Top - pad.Bottom);
        var geometry = GetGeometry(Kind);
        if (geometry is null || width == 0 || height == 0) return;

        // The paths are drawn on a 24x24 grid: scale it uniformly and centre it.
        var scale = Math.Min(width, height) / 24;
        var x = pad.Left + (width - 24 * scale) / 2;
        var y = pad.Top + (height - 24 * scale) / 2;
        dc.PushTransform(new MatrixTransform(scale, 0, 0, scale, x, y));
        dc.DrawGeometry(Foreground, null, geometry);
        dc.Pop();
    }

    private static Geometry? GetGeometry(PackIconKind kind)
    {
        lock (Geometries)
        {
            if (!Geometries.TryGetValue(kind, out var geometry) && PackIconData.Paths.TryGetValue(kind, out var data))
            {
                geometry = Geometry.Parse(data);
                geometry.Freeze();
                Geometries[kind] = geometry;
            }
            return geometry;
        }
    }
}
