/*
 * Hooks the control into the shared mosaic background service: loading registers its image layer
 * with the panel itself and refreshes at once, unloading unregisters the layer, and size or
 * visibility changes merely schedule a refresh. Each call is skipped while
 * MosaicBackgroundService.Current is null.
 */
using System.Windows;
using System.Windows.Controls;
using GalriVo.Services;

namespace GalriVo.Controls;

/// <summary>
/// Wiederverwendbarer Panel-Container mit Mosaik-Hintergrund.
/// </summary>
public partial class MosaicPanel : UserControl
{
    public MosaicPanel()
    {
        InitializeComponent();
        Loaded += OnPanelLoaded;
        Unloaded += OnPanelUnloaded;
        SizeChanged += (_, _) => MosaicBackgroundService.Current?.ScheduleRefresh();
        IsVisibleChanged += (_, _) => MosaicBackgroundService.Current?.ScheduleRefresh();
    }

    private void OnPanelLoaded(object sender, RoutedEventArgs e)
    {
        var service = MosaicBackgroundService.Current;
        if (service is null)
            return;

        service.Register(MosaicImageLayer, this);
        service.Refresh();
    }

    private void OnPanelUnloaded(object sender, RoutedEventArgs e) =>
        MosaicBackgroundService.Current?.Unregister(MosaicImageLayer);
}
