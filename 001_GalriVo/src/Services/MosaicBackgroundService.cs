using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace GalriVo.Services;

/// <summary>
/// Shared background of the mosaic panels: every registered layer shows the part of one
/// window-wide surface (BgSolidBrush under FineNoiseBrush) that lies behind its panel, so the
/// panels read as tiles cut from the same texture.
/// </summary>
public sealed class MosaicBackgroundService
{
    private const double NoiseOpacity = 0.06;

    private static MosaicBackgroundService? _current;

    private readonly Dictionary<Border, FrameworkElement> _layers = new();
    private readonly DispatcherTimer _refreshTimer;

    private MosaicBackgroundService()
    {
        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        _refreshTimer.Tick += (_, _) =>
        {
            _refreshTimer.Stop();
            Refresh();
        };
    }

    /// <summary>
    /// Null outside a running WPF application, so panels stay plain there.
    /// </summary>
    public static MosaicBackgroundService? Current =>
        Application.Current is null ? null : _current ??= new MosaicBackgroundService();

    public void Register(Border layer, FrameworkElement panel) => _layers[layer] = panel;

    public void Unregister(Border layer)
    {
        _layers.Remove(layer);
        layer.Background = null;
    }

    /// <summary>
    /// Restarting the timer on each call collapses a burst of size changes into one redraw.
    /// </summary>
    public void ScheduleRefresh()
    {
        _refreshTimer.Stop();
        _refreshTimer.Start();
    }

    public void Refresh()
    {
        var solid = Application.Current?.TryFindResource("BgSolidBrush") as SolidColorBrush;
        var noise = (Application.Current?.TryFindResource("FineNoiseBrush") as ImageBrush)
                    ?? BackgroundTextureFactory.CreateFineNoiseBrush();
        var tile = noise.Viewport.Size;

        foreach (var (layer, panel) in _layers)
        {
            // Hidden or detached panels have no place in the window to take their part from.
            if (!panel.IsVisible || Window.GetWindow(panel) is not { } window)
                continue;

            var offset = panel.TransformToAncestor(window).Transform(new Point(0, 0));
            var drawing = new DrawingGroup();
            if (solid is not null)
                drawing.Children.Add(new GeometryDrawing(solid, null, new RectangleGeometry(new Rect(tile))));
            drawing.Children.Add(new DrawingGroup
            {
                Opacity = NoiseOpacity,
                Children = { new ImageDrawing(noise.ImageSource, new Rect(tile)) }
            });

            // Shifting the tile grid by the panel's position keeps the texture continuous from one
            // panel to the next.
            layer.Background = new DrawingBrush(drawing)
            {
                TileMode = TileMode.Tile,
                Stretch = Stretch.None,
                ViewportUnits = BrushMappingMode.Absolute,
                Viewport = new Rect(new Point(-(offset.X % tile.Width), -(offset.Y % tile.Height)), tile)
            };
        }
    }
}
