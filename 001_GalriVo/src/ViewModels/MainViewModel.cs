/*
 * Holds the state fields of a WPF view model built on the MVVM toolkit's ObservableObject. Each
 * field marked [ObservableProperty] gets a generated public property that raises change
 * notifications when set, so bound views refresh. The unmarked fields are private working state: a
 * file watcher, dispatcher timers, cancellation sources, cached documents and counters. None of
 * them is shared outside the class.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using GalriVo.Models;
using GalriVo.Services;
using GalriVo.Views;

namespace GalriVo.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private int _agentUsageLoadVersion;
    private AgentTokenScanResult? _lastAgentScan;

    /// <summary>
    /// The source generator derives the property name from the field by dropping the leading
    /// underscore and upper-casing the first letter, so _agentUsageIsLoading becomes
    /// AgentUsageIsLoading. The same rule applies to every marked field below.
    /// </summary>
    [ObservableProperty]
    private bool _agentUsageIsLoading;

    private string? _boardStorageHint;
    /// <summary>
    /// FileSystemWatcher is IDisposable and stays null until assigned, so any code using it must
    /// check for null first.
    /// </summary>
    private FileSystemWatcher? _watcher;
    /// <summary>
    /// DispatcherTimer raises its Tick on the dispatcher thread, so handlers on these three timers
    /// may touch bound UI state directly.
    /// </summary>
    private DispatcherTimer? _dispatchPollTimer;
    private DispatcherTimer? _reloadDebounceTimer;
    private DispatcherTimer? _reloadRetryTimer;
    private bool _lastDispatchWasActive;
    private int _ragAnalyticsLoadVersion;
    private int _projectScanVersion;
    /// <summary>
    /// Holds default(DateTime), the minimum DateTime value, until the first assignment.
    /// </summary>
    private DateTime _lastProjectScanUtc;

    [ObservableProperty]
    private TaskCardViewModel? _selectedTask;

    private string? _lastChatContextTaskId;
    private string? _compiledInputFingerprint;
    private DispatcherTimer? _promptDraftSaveTimer;

    [ObservableProperty]
    private ProjectCardViewModel? _selectedProjectCard;

    [ObservableProperty]
    private bool _autoDispatchToCursor;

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
    private bool _hasDispatchQueue;

    [ObservableProperty]
    private bool _showResultOverlay;

    /// <summary>
    /// This is the only page flag that starts true. The other Is*Page flags default to false, so
    /// the board page is the one marked active at construction.
    /// </summary>
    [ObservableProperty]
    private bool _isBoardPage = true;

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
    private bool _isRemotePanelExpanded;

    [ObservableProperty]
    private bool _isChatPage;

    private WerkzeugNavItemViewModel? _activeWerkzeugNavItem;

    [ObservableProperty]
    private bool _isMehrNavExpanded;

    [ObservableProperty]
    private bool _isToolsNavExpanded;

    [ObservableProperty]
    private bool _isEinstellungenNavExpanded;

    [ObservableProperty]
    private bool _isToolsNavActive;

    [ObservableProperty]
    private bool _isEinstellungenNavActive;

    [ObservableProperty]
    private WerkzeugTool _selectedWerkzeug;

    [ObservableProperty]
    private bool _ragChartHasData;

    /// <summary>
    /// Starts true, unlike RagChartHasData, which defaults to false.
    /// </summary>
    [ObservableProperty]
    private bool _ragHasEvents = true;

    [ObservableProperty]
    private bool _isPromptCompilerRunning;

    /// <summary>
    /// CancellationTokenSource is IDisposable, and this field and the other cancellation sources
    /// start null.
    /// </summary>
    private CancellationTokenSource? _promptCompilerCts;

    [ObservableProperty]
    private bool _isYouTubeTranscriptRunning;

    private CancellationTokenSource? _youtubeTranscriptCts;
    private TextReaderWindow? _textReaderWindow;

    [ObservableProperty]
    private bool _isTextToSpeechRunning;

    private CancellationTokenSource? _textToSpeechCts;

    [ObservableProperty]
    private bool _isHostingerDeployRunning;

    [ObservableProperty]
    private bool _isMailPage;

    private OffeneAngabenDocument? _offeneAngabenDocument;

    /// <summary>
    /// The filter starts on Offen, while the four count fields that follow start at zero.
    /// </summary>
    [ObservableProperty]
    private OffeneAngabenFilterMode _offeneAngabenFilter = OffeneAngabenFilterMode.Offen;

    [ObservableProperty]
    private int _offeneAngabenCountOffen;

    [ObservableProperty]
    private int _offeneAngabenCountEingetragen;

    [ObservableProperty]
    private int _offeneAngabenCountUebernommen;

    [ObservableProperty]
    private int _offeneAngabenCountNichtNoetig;

    [ObservableProperty]
    private bool _isSucheTestRunning;
}
