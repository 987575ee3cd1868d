/*
 * Sets up the main window by loading its icon, attaching a MainViewModel as data context and
 * hooking three lifecycle events. Once a native handle exists, it recolours the title bar and
 * border through DWM. After load, it stops the sidebar list boxes from scrolling the sidebar, and
 * on close it shuts down the view model. Mouse-wheel input over the sidebar scrolls the outer
 * ScrollViewer directly, and ScrollNavGroupIntoView lets callers jump to a navigation group once
 * layout has finished.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GalriVo.Models;
using GalriVo.ViewModels;

namespace GalriVo;

public partial class MainWindow : Window
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        IntPtr windowHandle,
        int attribute,
        ref int attributeValue,
        int attributeSize);

    public MainWindow()
    {
        InitializeComponent();
        TrySetWindowIcon();
        DataContext = new MainViewModel();
        // SourceInitialized is the earliest point where the window has an HWND; before it,
        // ApplyDarkWindowChrome would see IntPtr.Zero and return.
        SourceInitialized += (_, _) => ApplyDarkWindowChrome();
        // Deferred to Loaded because the ListBoxes inside the sidebar exist in the visual tree
        // only once templates are applied.
        Loaded += (_, _) => SuppressNavListBringIntoView();
        Closed += (_, _) => (DataContext as MainViewModel)?.Shutdown();
    }

    private void ApplyDarkWindowChrome()
    {
        try
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd == IntPtr.Zero)
            {
                return;
            }

            var useDark = 1;
            // The HRESULT results are ignored, so a rejected attribute simply leaves the default
            // frame for that part.
            DwmSetWindowAttribute(hwnd, 20, ref useDark, sizeof(int));
            DwmSetWindowAttribute(hwnd, 19, ref useDark, sizeof(int));

            var captionColor = ToColorRef(10, 20, 36);
            var borderColor = ToColorRef(23, 39, 62);
            var textColor = ToColorRef(237, 243, 252);
            DwmSetWindowAttribute(hwnd, 35, ref captionColor, sizeof(int));
            DwmSetWindowAttribute(hwnd, 34, ref borderColor, sizeof(int));
            DwmSetWindowAttribute(hwnd, 36, ref textColor, sizeof(int));
        }
        catch
        {
            // Systemrahmen bleibt auf älteren Windows-Versionen bestehen.
        }
    }

    private static int ToColorRef(byte red, byte green, byte blue)
    {
        // Packs the channels with red in the low byte, for example (10, 20, 36) gives 10 + 5120 +
        // 2359296 = 2364426.
        return red | (green << 8) | (blue << 16);
    }

    public void ScrollNavGroupIntoView(WerkzeugNavGroup group)
    {
        // Queued at Loaded priority so the group elements have been laid out; any value other than
        // Tools selects the settings group.
        Dispatcher.BeginInvoke(
            () =>
            {
                var target = group == WerkzeugNavGroup.Tools
                    ? ToolsNavGroup
                    : EinstellungenNavGroup;
                target.BringIntoView();
            },
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void NavSidebarInner_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Handled || NavSidebarScroll.ScrollableHeight <= 0)
        {
            return;
        }

        e.Handled = true;
        // A wheel-up Delta is positive, so offset 200 with Delta 120 moves to 80; the clamp keeps
        // the result within 0 to ScrollableHeight.
        var next = NavSidebarScroll.VerticalOffset - e.Delta;
        NavSidebarScroll.ScrollToVerticalOffset(
            Math.Clamp(next, 0, NavSidebarScroll.ScrollableHeight));
    }

    private void SuppressNavListBringIntoView()
    {
        // Marking the request handled keeps selection or focus changes inside a list from making
        // the enclosing sidebar scroll.
        foreach (var list in FindVisualChildren<ListBox>(NavSidebarScroll))
        {
            list.AddHandler(
                FrameworkElement.RequestBringIntoViewEvent,
                new RequestBringIntoViewEventHandler((_, e) => e.Handled = true));
        }
    }

    /// <summary>
    /// Walks depth first and keeps searching below a match, so nested elements of type T are
    /// returned as well.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent)
        where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T typed)
            {
                yield return typed;
            }

            foreach (var grand in FindVisualChildren<T>(child))
            {
                yield return grand;
            }
        }
    }

    private void TrySetWindowIcon()
    {
        try
        {
            Icon = BitmapFrame.Create(
                new Uri("pack://application:,,,/Assets/app.ico", UriKind.Absolute));
        }
        catch
        {
            // Icon ist optional; die App bleibt funktionsfähig.
        }
    }
}
