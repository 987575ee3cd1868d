/*
 * Holds the bindable state for the RAG analytics view on the main view model, and routes disposal
 * through the view model's Shutdown method.
 */
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using GalriVo.Services;
using WpfApplication = System.Windows.Application;
using WpfClipboard = System.Windows.Clipboard;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;

namespace GalriVo.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The toolkit generates a public property for each field below that raises change
    /// notification, so bound controls update when it is set.
    /// </summary>
    [ObservableProperty] private string _ragAnalyticsSubtitle = "";
    [ObservableProperty] private int _ragChartRevision;
    /// <summary>
    /// The dash is the initial text shown until another value is assigned.
    /// </summary>
    [ObservableProperty] private string _ragOverallSavedPctDisplay = "—";
    [ObservableProperty] private double _ragOverallUsedBarWidth;
    [ObservableProperty] private double _ragOverallSavedBarWidth;
    [ObservableProperty] private string _ragExternalTokensInput = "";

    /// <summary>
    /// Disposal and Shutdown run the same path.
    /// </summary>
    public void Dispose() => Shutdown();
}
