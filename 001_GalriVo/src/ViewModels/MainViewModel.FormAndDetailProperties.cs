/*
 * Holds bindable state for an agent usage panel, a board task form and the task and project detail
 * views, as one part of the partial view model. The CommunityToolkit source generator turns each
 * annotated field into a public property that raises change notifications when its value is set,
 * so views bind to those properties and not to these fields.
 */
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GalriVo.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Starts true, so the reload flag is set before any code in the view model changes it.
    /// </summary>
    [ObservableProperty]
    private bool _agentUsageReloadEnabled = true;

    [ObservableProperty]
    private string _agentUsageFooter = "Noch nicht aktualisiert";

    [ObservableProperty]
    private string _agentUsageClaudeFuenfStdInput = string.Empty;

    [ObservableProperty]
    private string _agentUsageClaudeWocheInput = string.Empty;

    [ObservableProperty]
    private string _agentUsageClaudeInputError = string.Empty;

    /// <summary>
    /// No initializer, so the index starts at zero, the first period.
    /// </summary>
    [ObservableProperty]
    private int _agentUsagePeriodIndex;

    /// <summary>
    /// Typed as object so any kind of board item can be held; null means nothing is selected.
    /// </summary>
    [ObservableProperty]
    private object? _selectedBoardItem;

    [ObservableProperty]
    private string _summaryText = "Aktion bereit.";

    [ObservableProperty]
    private string _newTitle = string.Empty;

    [ObservableProperty]
    private string _newConstraints = string.Empty;

    [ObservableProperty]
    private string _newAcceptanceCriterionInput = string.Empty;

    /// <summary>
    /// Starts false until other view model code switches the form into edit mode.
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
    private string _projectDetailName = string.Empty;

    [ObservableProperty]
    private string _projectDetailMeta = string.Empty;

    [ObservableProperty]
    private string _projectDetailDescription = string.Empty;

    [ObservableProperty]
    private string _projectDetailFeatures = string.Empty;
}
