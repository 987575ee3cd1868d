using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using GalriVo.Services;
using GalriVo.Windows;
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
    /// Bindable state for the retrieval-savings analytics panel; each field becomes a public
    /// property raising change notifications through the CommunityToolkit source generator.
    /// </summary>
    [ObservableProperty] private string _ragAnalyticsSubtitle = "";
    [ObservableProperty] private string _ragRulesBaselineDisplay = "";
    [ObservableProperty] private string _ragCorpusBaselineDisplay = "";
    [ObservableProperty] private string _ragMethodologyText = "";
    [ObservableProperty] private bool _ragChartHasData;
    [ObservableProperty] private bool _ragHasEvents;
    [ObservableProperty] private string _ragChartEmptyHint = "";
    /// <summary>
    /// Bumped to signal the chart to redraw; the value itself carries no meaning, only that it
    /// changed.
    /// </summary>
    [ObservableProperty] private int _ragChartRevision;
    /// <summary>
    /// Starts as a dash so the panel shows a placeholder rather than zero before any savings are
    /// computed.
    /// </summary>
    [ObservableProperty] private string _ragOverallSavedPctDisplay = "—";
    [ObservableProperty] private string _ragOverallHeadlineDisplay = "";
    [ObservableProperty] private string _ragOverallDetailDisplay = "";
    /// <summary>
    /// Used and saved bar widths are device-independent pixels for the XAML layout, so both should
    /// stay non-negative.
    /// </summary>
    [ObservableProperty] private double _ragOverallUsedBarWidth;
    [ObservableProperty] private double _ragOverallSavedBarWidth;
    [ObservableProperty] private string _ragCursorSessionsDisplay = "0";
    [ObservableProperty] private string _ragCursorTokensDisplay = "0";
    [ObservableProperty] private string _ragCursorNote = "";
    [ObservableProperty] private string _ragInternalOverviewTitle = "";
    [ObservableProperty] private string _ragInternalOverviewDetail = "";
    [ObservableProperty] private string _ragInternalCorpusShareDisplay = "—";
    [ObservableProperty] private string _ragSinceIntegrationDisplay = "";
    /// <summary>
    /// Raw text from the user; parse it before use, since it may be empty or non-numeric.
    /// </summary>
    [ObservableProperty] private string _ragExternalTokensInput = "";
    [ObservableProperty] private string _ragGlobalExternalDisplay = "";
    [ObservableProperty] private string _ragGlobalLocalUsedDisplay = "";
    [ObservableProperty] private string _ragGlobalAllInDisplay = "";
    [ObservableProperty] private string _ragGlobalSavedDisplay = "";
    [ObservableProperty] private string _ragGlobalHypotheticalDisplay = "";
    [ObservableProperty] private string _ragGlobalSavingsPctDisplay = "";
    [ObservableProperty] private string _ragGlobalFormulaDisplay = "";
    [ObservableProperty] private string _ragGlobalPeriodTitleDisplay = "";
    [ObservableProperty] private string _ragGlobalPeriodDetailDisplay = "";
    [ObservableProperty] private string _ragExternalHintDisplay = "";
}
