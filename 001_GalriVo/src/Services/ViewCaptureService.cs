using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GalriVo.ViewModels;

namespace GalriVo.Services;

/// <summary>
/// Screenshot of one page for the --aufnahme start: the main window is shown off-screen at the
/// requested size in inspection mode and written to PNG.
/// </summary>
public static class ViewCaptureService
{
    public static async Task CaptureAsync(string page, string output, int width, int height)
    {
        var window = new MainWindow
        {
            Width = width,
            Height = height,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = -32000,
            Top = -32000,
            ShowInTaskbar = false,
            ShowActivated = false
        };
        try
        {
            window.Show();
            var vm = (MainViewModel)window.DataContext;
            vm.SelectInspectionPage(page);
            await vm.WaitForInspectionAsync();
            // Lets the bindings, layout and first render of the selected page finish.
            await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            window.UpdateLayout();
            // The mosaic redraw is otherwise only scheduled and could miss the picture.
            MosaicBackgroundService.Current?.Refresh();

            var content = (FrameworkElement)window.Content;
            var dpi = VisualTreeHelper.GetDpi(window);
            var bitmap = new RenderTargetBitmap(
                (int)Math.Ceiling(content.ActualWidth * dpi.DpiScaleX),
                (int)Math.Ceiling(content.ActualHeight * dpi.DpiScaleY),
                dpi.PixelsPerInchX,
                dpi.PixelsPerInchY,
                PixelFormats.Pbgra32);
            bitmap.Render(window);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            var folder = Path.GetDirectoryName(Path.GetFullPath(output));
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            using var stream = File.Create(output);
            encoder.Save(stream);
        }
        finally
        {
            window.Close();
        }
    }
}
