/*
 * Code-behind for the RAG analytics page. It draws a cumulative token chart on a canvas, accepts
 * dropped CSV files for import, and hosts a WebView2 that shows a search-test page. It follows the
 * MainViewModel through PropertyChanged: a chart revision redraws the canvas, and changes to the
 * search-test URL, revision or visibility trigger navigation. WebView2 setup is lazy and runs
 * once. A URL that arrives before the control is ready is kept in _pendingUrl and loaded right
 * after initialization.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using GalriVo.Services;
using GalriVo.ViewModels;
using Microsoft.Web.WebView2.Core;

namespace GalriVo.Views;

public partial class RagAnalyticsPage
{
    private MainViewModel? _vm;
    /// <summary>
    /// Revision of the last search-test navigation. -1 means nothing has loaded yet, so the first
    /// request is never skipped.
    /// </summary>
    private int _loadedSucheTestRevision = -1;
    private bool _webViewReady;
    /// <summary>
    /// URL kept when navigation could not run yet; EnsureWebViewReadyAsync loads and clears it
    /// after a successful initialization.
    /// </summary>
    private string? _pendingUrl;
    /// <summary>
    /// Ensures NavigationCompleted gets only one subscription, however many times initialization
    /// code runs.
    /// </summary>
    private bool _navigationHooked;

    public RagAnalyticsPage()
    {
        InitializeComponent();
        // The view model may be set before or after Loaded, so both events hook it. HookViewModel
        // is idempotent because it unsubscribes first.
        DataContextChanged += (_, _) => HookViewModel();
        Loaded += OnPageLoaded;
    }

    private async void OnPageLoaded(object sender, RoutedEventArgs e)
    {
        HookViewModel();
        // Initializing here also flushes any URL queued while the control was not ready.
        await EnsureWebViewReadyAsync().ConfigureAwait(true);
    }

    private void HookViewModel()
    {
        // Detach from the previous view model so a replaced DataContext does not keep firing into
        // this page or get a duplicate handler.
        if (_vm != null)
            _vm.PropertyChanged -= VmOnPropertyChanged;

        _vm = DataContext as MainViewModel;
        if (_vm != null)
            _vm.PropertyChanged += VmOnPropertyChanged;

        RedrawChart();
        // Fire-and-forget; the method exits early when the search-test tool is hidden or has no
        // URL.
        _ = NavigateSucheTestAsync();
    }

    private void VmOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.SelectedWerkzeug))
        {
            // Queued on the dispatcher instead of run inline, so the scroll happens after the
            // current property-change notification has been handled.
            Dispatcher.BeginInvoke(new Action(ToolsContentScroll.ScrollToTop));
        }

        if (e.PropertyName == nameof(MainViewModel.RagChartRevision))
            RedrawChart();

        if (e.PropertyName is nameof(MainViewModel.SucheTestWebRevision)
            or nameof(MainViewModel.SucheTestBrowseUrl)
            or nameof(MainViewModel.IsSucheTestWerkzeugVisible))
        {
            _ = NavigateSucheTestAsync();
        }
    }

    private async Task NavigateSucheTestAsync()
    {
        if (_vm is null || !_vm.IsSucheTestWerkzeugVisible)
            return;

        var url = _vm.SucheTestBrowseUrl;
        if (string.IsNullOrWhiteSpace(url))
            return;

        if (!await EnsureWebViewReadyAsync().ConfigureAwait(true))
        {
            _pendingUrl = url;
            return;
        }

        try
        {
            var revision = _vm.SucheTestWebRevision;
            // Skip reloading only when the same URL (case-insensitive) is already shown and the
            // revision is unchanged. Raising SucheTestWebRevision forces a reload even for an
            // identical URL.
            if (_webViewReady
                && SucheTestWebView.CoreWebView2 is not null
                && _loadedSucheTestRevision == revision
                && string.Equals(SucheTestWebView.Source?.AbsoluteUri, url, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _loadedSucheTestRevision = revision;
            SucheTestWebView.Source = new Uri(url);
        }
        catch
        {
            // Uri parsing or setting Source failed, so the URL is kept as pending.
            _pendingUrl = url;
        }
    }

    private async void OnSucheTestNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (!e.IsSuccess || SucheTestWebView?.CoreWebView2 is null)
            return;

        var uri = SucheTestWebView.Source?.AbsoluteUri ?? "";
        // The follow-up script runs only for the search-test explorer page; other successful
        // navigations are left alone.
        if (!uri.Contains("suche-test-lorbero-explorer", StringComparison.OrdinalIgnoreCase))
            return;

        // Gespeichertes Setup laden (meist Anfragen); default nur ohne gespeichertes Terms-Setup.
        try
        {
            // Both calls are guarded with typeof, so a page lacking either function throws no
            // script error. load runs before applyDefaultTerms(false).
            await SucheTestWebView
                .ExecuteScriptAsync(
                    "if(typeof load==='function'){load();}" +
                    "if(typeof applyDefaultTerms==='function'){applyDefaultTerms(false);}")
                .ConfigureAwait(true);
        }
        catch
        {
            // Seite nutzt bereits ihre Standardbelegung.
        }
    }

    private async Task<bool> EnsureWebViewReadyAsync()
    {
        // In inspection mode the WebView is never created; callers get false and queue the URL.
        if (InspectionMode.Enabled)
            return false;

        // Once ready, later calls return immediately. A missing control reports the current flag,
        // which is false.
        if (_webViewReady || SucheTestWebView is null)
            return _webViewReady;

        try
        {
            // Passing null uses the default WebView2 environment.
            await SucheTestWebView.EnsureCoreWebView2Async(null);
            SucheTestWebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            SucheTestWebView.CoreWebView2.Settings.IsStatusBarEnabled = false;
            if (!_navigationHooked)
            {
                SucheTestWebView.CoreWebView2.NavigationCompleted += OnSucheTestNavigationCompleted;
                _navigationHooked = true;
            }
            _webViewReady = true;

            if (!string.IsNullOrWhiteSpace(_pendingUrl))
            {
                SucheTestWebView.Source = new Uri(_pendingUrl);
                _pendingUrl = null;
            }

            return true;
        }
        catch
        {
            // Initialization failure leaves _webViewReady false, so the next call tries again.
            return false;
        }
    }

    private void ChartCanvas_OnLoaded(object sender, RoutedEventArgs e) => RedrawChart();

    private void ChartCanvas_OnSizeChanged(object sender, SizeChangedEventArgs e) => RedrawChart();

    private void CsvImportCard_OnDragOver(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        var paths = (string[])e.Data.GetData(DataFormats.FileDrop)!;
        // Copy is offered when at least one dropped path is an existing .csv file; otherwise the
        // drop cursor is refused.
        e.Effects = paths.Any(IsCsvPath) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void CsvImportCard_OnDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            return;

        var paths = ((string[])e.Data.GetData(DataFormats.FileDrop)!)
            .Where(IsCsvPath)
            .ToArray();
        if (paths.Length == 0 || DataContext is not MainViewModel vm)
            return;

        e.Handled = true;
        // Only CSV paths are passed. Background priority lets the drop event return before the
        // import runs.
        Dispatcher.BeginInvoke(new Action(() => vm.ImportCursorUsageCsvDropped(paths)),
            System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// File.Exists is false for directories, so a folder named "x.csv" is rejected. The extension
    /// match ignores case.
    /// </summary>
    private static bool IsCsvPath(string path) =>
        File.Exists(path) && path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase);

    private void RedrawChart()
    {
        // The chart is fully rebuilt each time: old shapes are removed first, and the canvas stays
        // empty when there is no data or too little space.
        ChartCanvas.Children.Clear();
        var points = RagAnalyticsService.BuildCumulativeChartPoints();
        if (points.Count == 0)
            return;

        var w = ChartCanvas.ActualWidth;
        var h = ChartCanvas.ActualHeight;
        if (w < 20 || h < 20)
            return;

        const double pad = 48;
        const double top = 12;
        // Plot area: 48 px left margin for labels, 12 px right, 12 px top, 28 px bottom. A 400×200
        // canvas gives plotW 340 and plotH 160.
        var plotW = w - pad - 12;
        var plotH = h - top - 28;
        if (plotW <= 0 || plotH <= 0)
            return;

        var maxY = points.Max(p => p.CumulativeTokens);
        // All-zero totals would divide by zero below, so the scale falls back to 1.
        if (maxY <= 0)
            maxY = 1;

        var axis = (Brush)FindResource("TextMutedBrush");
        var lineBrush = (Brush)FindResource("DotDoneBrush");

        var frameX0 = new Line { X1 = pad, Y1 = top + plotH, X2 = pad + plotW, Y2 = top + plotH, Stroke = axis, StrokeThickness = 1 };
        var frameY0 = new Line { X1 = pad, Y1 = top, X2 = pad, Y2 = top + plotH, Stroke = axis, StrokeThickness = 1 };
        ChartCanvas.Children.Add(frameX0);
        ChartCanvas.Children.Add(frameY0);

        var labelY = new TextBlock
        {
            Text = FormatTokens(maxY),
            Foreground = axis,
            FontSize = 10,
            RenderTransform = new TranslateTransform(4, top)
        };
        ChartCanvas.Children.Add(labelY);

        var polyPoints = new PointCollection();
        // The filled area starts on the baseline at the left edge.
        polyPoints.Add(new Point(pad, top + plotH));
        foreach (var p in points)
        {
            var x = pad + plotW * p.PercentOfDiagram / 100.0;
            // Y grows downward, so values are flipped. With plotH 160 and half of maxY, y = 12 +
            // 160 − 80 = 92. A point at 50 % lies at x = 48 + 170 = 218.
            var y = top + plotH - plotH * p.CumulativeTokens / maxY;
            polyPoints.Add(new Point(x, y));
        }

        // Dropping back to the baseline under the last point closes the polygon, so the fill
        // covers only the area under the curve.
        polyPoints.Add(new Point(pad + plotW * points[^1].PercentOfDiagram / 100.0, top + plotH));
        var fill = new SolidColorBrush(Color.FromArgb(40, 46, 232, 160));
        var polygon = new Polygon { Points = polyPoints, Fill = fill, Stroke = null };
        ChartCanvas.Children.Add(polygon);

        // Linie Punkt→Punkt auf den tatsächlichen Datenpunkten (nicht nur Polygon-Außenkontur),
        // damit der Dot-Marker auf der Kurve liegt.
        for (var i = 0; i < points.Count; i++)
        {
            var p = points[i];
            var x = pad + plotW * p.PercentOfDiagram / 100.0;
            var y = top + plotH - plotH * p.CumulativeTokens / maxY;

            if (i > 0)
            {
                var prev = points[i - 1];
                var px = pad + plotW * prev.PercentOfDiagram / 100.0;
                var py = top + plotH - plotH * prev.CumulativeTokens / maxY;
                var seg = new Line
                {
                    X1 = px,
                    Y1 = py,
                    X2 = x,
                    Y2 = y,
                    Stroke = lineBrush,
                    StrokeThickness = 2
                };
                ChartCanvas.Children.Add(seg);
            }

            var dot = new Ellipse { Width = 8, Height = 8, Fill = lineBrush };
            // Offsetting by half the 8 px size centres the dot on the data point.
            dot.RenderTransform = new TranslateTransform(x - 4, y - 4);
            ChartCanvas.Children.Add(dot);
        }

        var labelZero = new TextBlock
        {
            Text = FormatTokens(0),
            Foreground = axis,
            FontSize = 10,
            RenderTransform = new TranslateTransform(4, top + plotH - 12)
        };
        ChartCanvas.Children.Add(labelZero);
    }

    /// <summary>
    /// Short axis label: 1,500,000 gives "1.5M", 12,345 gives "12k", 999 gives "999". Formatting
    /// uses the current culture.
    /// </summary>
    private static string FormatTokens(double value)
    {
        if (value >= 1_000_000) return $"{value / 1_000_000:F1}M";
        if (value >= 1_000) return $"{value / 1_000:F0}k";
        return $"{value:F0}";
    }
}
