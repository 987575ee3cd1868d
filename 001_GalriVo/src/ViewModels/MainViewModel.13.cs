using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalriVo.Infrastructure;
using GalriVo.Models;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using MailKit.Net.Smtp;
using MimeKit;
using System.Security.Cryptography;
using System.Speech.Synthesis;

namespace GalriVo.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit's source generator turns each field below into a public property, dropping the
    /// underscore and capitalizing the first letter (ProjectDetailLastWorked). It raises change
    /// notifications on set, so the class must stay partial. XAML bindings must use the generated
    /// names, and code should assign the property rather than the field, or the view is not
    /// notified.
    /// </summary>
    [ObservableProperty]
    private string _projectDetailLastWorked;

    [ObservableProperty]
    private string _projectDetailLastEdited;

    [ObservableProperty]
    private string _projectDetailNotes;

    [ObservableProperty]
    private bool _autoDispatchToCursor;

    [ObservableProperty]
    private string _detailResult;

    [ObservableProperty]
    private string _dispatchStatusText;

    [ObservableProperty]
    private string _selectedTaskDispatchLabel;

    [ObservableProperty]
    private bool _showSelectedTaskDispatchStatus;

    [ObservableProperty]
    private bool _showSelectedTaskDispatchProgress;

    [ObservableProperty]
    private bool _canCancelDispatch;

    [ObservableProperty]
    private bool _canDeleteSelectedTask;

    [ObservableProperty]
    private bool _canShowTaskResult;

    [ObservableProperty]
    private bool _canDispatchToCursor;

    [ObservableProperty]
    private string _dispatchQueueSummary;

    [ObservableProperty]
    private bool _hasDispatchQueue;

    [ObservableProperty]
    private bool _showResultOverlay;

    [ObservableProperty]
    private string _resultOverlayTitle;

    [ObservableProperty]
    private string _resultOverlayText;

    /// <summary>
    /// This is nullable so that having no instruction card selected can be represented; readers of
    /// SelectedInstruction must handle null.
    /// </summary>
    [ObservableProperty]
    private InstructionCardViewModel? _selectedInstruction;

    [ObservableProperty]
    private string _instructionEditorContent;

    [ObservableProperty]
    private string _instructionDetailTitle;

    [ObservableProperty]
    private string _instructionDetailMeta;

    [ObservableProperty]
    private string _instructionDetailPath;

    [ObservableProperty]
    private string _instructionsSummary;

    /// <summary>
    /// This is nullable because no navigation item may be selected; code reading SelectedNavItem
    /// must allow for null.
    /// </summary>
    [ObservableProperty]
    private NavItemViewModel? _selectedNavItem;

    [ObservableProperty]
    private string _pageTitle;

    [ObservableProperty]
    private string _pageSubtitle;

    [ObservableProperty]
    private bool _isBoardPage;

    [ObservableProperty]
    private bool _isProjectsPage;

    [ObservableProperty]
    private bool _isSkillsPage;

    [ObservableProperty]
    private bool _isDispatchPage;

    [ObservableProperty]
    private bool _isLogsPage;

    [ObservableProperty]
    private bool _isArchivePage;

    [ObservableProperty]
    private bool _showDispatchAction;

    [ObservableProperty]
    private string _systemStatusLine1;
}
