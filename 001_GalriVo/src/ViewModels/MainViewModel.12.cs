using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GalriVo.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Starts true so the usage reload can be triggered before any reload has run.
    /// </summary>
    [ObservableProperty]
    private bool _agentUsageReloadEnabled = true;

    /// <summary>
    /// Both agent statuses start at the shared unknown marker until real usage figures arrive.
    /// </summary>
    [ObservableProperty]
    private string _agentUsageClaudeStatus = AgentUsageMetric.UnknownStatus;

    [ObservableProperty]
    private string _agentUsageCodexStatus = AgentUsageMetric.UnknownStatus;

    /// <summary>
    /// Calibration labels start unknown for the same reason as the statuses.
    /// </summary>
    [ObservableProperty]
    private string _agentUsageClaudeCalibration = AgentUsageMetric.UnknownCalibrationLabel;

    [ObservableProperty]
    private string _agentUsageCodexCalibration = AgentUsageMetric.UnknownCalibrationLabel;

    [ObservableProperty]
    private string _agentUsageFooter = "Noch nicht aktualisiert";

    /// <summary>
    /// The Claude limit inputs are raw text; a parse problem is shown through
    /// AgentUsageClaudeInputError instead of throwing.
    /// </summary>
    [ObservableProperty]
    private string _agentUsageClaudeFuenfStdInput = string.Empty;

    [ObservableProperty]
    private string _agentUsageClaudeWocheInput = string.Empty;

    [ObservableProperty]
    private string _agentUsageClaudeInputError = string.Empty;

    /// <summary>
    /// Zero-based index, so the default of 0 selects the first period.
    /// </summary>
    [ObservableProperty]
    private int _agentUsagePeriodIndex;

    /// <summary>
    /// Typed as object because the board can hold different kinds of items.
    /// </summary>
    [ObservableProperty]
    private object? _selectedBoardItem;

    [ObservableProperty]
    private TaskCardViewModel? _selectedTask;

    [ObservableProperty]
    private string _summaryText = "Aktion bereit.";

    [ObservableProperty]
    private string _newTitle = string.Empty;

    /// <summary>
    /// The new-task form starts pre-filled with an example description and done-when text rather
    /// than empty.
    /// </summary>
    [ObservableProperty]
    private string _newDescription = "1. Gastinnenseite\n2. Galerieseite\n3. Sitemap";

    [ObservableProperty]
    private string _newDoneWhen = "Die drei Seiten sind referenziert und die Weiterleitungen sind geprüft.";

    [ObservableProperty]
    private string _selectedProject = string.Empty;

    /// <summary>
    /// New tasks start at priority 50 unless the user changes it.
    /// </summary>
    [ObservableProperty]
    private int _newPriority = 50;

    [ObservableProperty]
    private string _newConstraints = string.Empty;

    [ObservableProperty]
    private string _newAcceptanceCriterionInput = string.Empty;

    [ObservableProperty]
    private string _chatTaskIdDisplay = string.Empty;

    [ObservableProperty]
    private string _chatTaskSummary = string.Empty;

    /// <summary>
    /// False means the shared task form creates a new task; true means it edits an existing one.
    /// </summary>
    [ObservableProperty]
    private bool _isBoardTaskFormEditMode;

    [ObservableProperty]
    private string _detailTitle = string.Empty;

    [ObservableProperty]
    private string _detailProject = string.Empty;

    [ObservableProperty]
    private string _detailDescription = string.Empty;

    [ObservableProperty]
    private string _detailDoneWhen = string.Empty;

    [ObservableProperty]
    private string _detailLog = string.Empty;

    [ObservableProperty]
    private ProjectCardViewModel? _selectedProjectCard;

    [ObservableProperty]
    private string _projectDetailName = string.Empty;

    [ObservableProperty]
    private string _projectDetailMeta = string.Empty;

    [ObservableProperty]
    private string _projectDetailDescription = string.Empty;

    [ObservableProperty]
    private string _projectDetailFeatures = string.Empty;
}
