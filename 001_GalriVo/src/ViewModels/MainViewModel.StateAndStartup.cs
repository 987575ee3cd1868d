/*
 * Holds the bindable state behind the app's pages (agent usage, board columns, task entry,
 * dispatch, API hosting, RAG figures, prompt compiler, transcripts, text-to-speech, deployment,
 * open entries and search tests) and runs startup. The constructor builds the delegation and mail
 * view models, fills the tools and settings navigation lists, and prepares the chat pipeline and
 * default acceptance criteria. It then either loads inspection data and stops, or subscribes to
 * board and API-host events, loads stored settings, reloads the board, starts watching and applies
 * the API settings. The event handlers queue their work on the WPF dispatcher, so Reload and
 * UpdateApiStatus run on the UI thread.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using GalriVo.Models;
using GalriVo.Services;

namespace GalriVo.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Each [ObservableProperty] field gets a public change-notifying property from the toolkit's
    /// source generator. The usage status and calibration texts start at AgentUsageMetric's unknown
    /// values until usage data replaces them.
    /// </summary>
    [ObservableProperty] private string _agentUsageClaudeStatus = AgentUsageMetric.UnknownStatus;
    [ObservableProperty] private string _agentUsageCodexStatus = AgentUsageMetric.UnknownStatus;
    [ObservableProperty] private string _agentUsageClaudeCalibration = AgentUsageMetric.UnknownCalibrationLabel;
    [ObservableProperty] private string _agentUsageCodexCalibration = AgentUsageMetric.UnknownCalibrationLabel;
    /// <summary>
    /// Not readonly, so the whole list can be swapped for a new one, not only edited in place.
    /// </summary>
    private List<ClaudeLimitSnapshot> _claudeLimitSnapshots = new();
    /// <summary>
    /// Get-only collection: bindings keep the same instance, and rows are added or removed in
    /// place.
    /// </summary>
    public ObservableCollection<AgentUsageTableRowViewModel> AgentUsageTableRows { get; } = new();
    /// <summary>
    /// Five fixed period labels offered as choices, built once with a collection expression and
    /// exposed only as a read-only list.
    /// </summary>
    public IReadOnlyList<string> AgentUsagePeriodOptions { get; } =
    [
        "Aktuelles 5-Std.-Fenster",
        "Aktuelle Woche",
        "Vorwochen",
        "Monate",
        "5-Std.-Fenster je Woche",
    ];

    /// <summary>
    /// The element type is object, so one board column can hold entries of different view-model
    /// types.
    /// </summary>
    public ObservableCollection<object> BoardInProgressCards { get; } = new();
    public ObservableCollection<object> BoardDoneCards { get; } = new();

    /// <summary>
    /// Starts as an empty document, so members that read it before the first Reload do not find
    /// null.
    /// </summary>
    private BoardDocument _board = new();

    /// <summary>
    /// One get-only collection per board column plus archive, projects and instructions; contents
    /// change in place so bound lists stay attached.
    /// </summary>
    public ObservableCollection<TaskCardViewModel> InboxTasks { get; } = new();
    public ObservableCollection<TaskCardViewModel> ReadyTasks { get; } = new();
    public ObservableCollection<TaskCardViewModel> InProgressTasks { get; } = new();
    public ObservableCollection<TaskCardViewModel> DoneTasks { get; } = new();
    public ObservableCollection<ProjectCardViewModel> ProjectCards { get; } = new();
    public ObservableCollection<InstructionCardViewModel> GeneralInstructions { get; } = new();
    public ObservableCollection<InstructionCardViewModel> ProjectInstructions { get; } = new();
    public ObservableCollection<TaskCardViewModel> ArchivedTasks { get; } = new();

    /// <summary>
    /// Each navigation list holds the reference to NavItemViewModel's static set, so every
    /// MainViewModel shares those same item objects.
    /// </summary>
    public IReadOnlyList<NavItemViewModel> NavItems { get; } = NavItemViewModel.All;
    public IReadOnlyList<NavItemViewModel> NavItemsHaupt { get; } = NavItemViewModel.Haupt;
    public AgentStreamViewModel AgentStream { get; } = new();
    public GeneratedAudioPlayerViewModel TextToSpeechPlayer { get; } = new();
    public IReadOnlyList<NavItemViewModel> NavItemsMehr { get; } = NavItemViewModel.Mehr;
    public IReadOnlyList<NavItemViewModel> NavItemsSystem { get; } = NavItemViewModel.System;
    /// <summary>
    /// Both lists start empty and are filled in the constructor before UpdateWerkzeugNavSelection
    /// runs.
    /// </summary>
    public ObservableCollection<WerkzeugNavItemViewModel> ToolNavItems { get; } = new();
    public ObservableCollection<WerkzeugNavItemViewModel> EinstellungenNavItems { get; } = new();
    public IReadOnlyList<string> Projects { get; } = BoardProjects.All;

    [ObservableProperty] private string _newDescription = "";
    [ObservableProperty] private string _newDoneWhen = "";
    /// <summary>
    /// Defaults for a new task: project "General" and priority 3, which the entry form shows first.
    /// </summary>
    [ObservableProperty] private string _selectedProject = "General";
    [ObservableProperty] private int _newPriority = 3;
    [ObservableProperty] private string _chatTaskIdDisplay = "Entwurf";
    [ObservableProperty] private string _chatTaskSummary = "Aufgabe anlegen → Grounding → Cursor → Prüfung → Board-Fertig";
    public ObservableCollection<TaskAcceptanceCriterionViewModel> AcceptanceCriteria { get; } = new();
    public ObservableCollection<TaskPipelineStepViewModel> ChatPipelineSteps { get; } = new();

    [ObservableProperty] private string _projectDetailLastWorked = "";
    [ObservableProperty] private string _projectDetailLastEdited = "";
    [ObservableProperty] private string _projectDetailNotes = "";
    [ObservableProperty] private string _detailResult = "";
    [ObservableProperty] private string _dispatchStatusText = "";
    [ObservableProperty] private string _selectedTaskDispatchLabel = "";
    public ObservableCollection<DispatchQueueItemViewModel> DispatchQueueItems { get; } = new();
    public ObservableCollection<ActiveDispatchWorkerViewModel> ActiveDispatchWorkers { get; } = new();
    [ObservableProperty] private string _dispatchQueueSummary = "Warteschlange leer";
    [ObservableProperty] private string _resultOverlayTitle = "";
    [ObservableProperty] private string _resultOverlayText = "";
    [ObservableProperty] private string _instructionEditorContent = "";
    [ObservableProperty] private string _instructionDetailTitle = "";
    [ObservableProperty] private string _instructionDetailMeta = "";
    [ObservableProperty] private string _instructionDetailPath = "";
    [ObservableProperty] private string _instructionsSummary = "";
    /// <summary>
    /// Field initializers run before the constructor body, so UpdatePageChrome can read this at
    /// startup. First throws InvalidOperationException if Haupt has no Board-section item, and
    /// construction would then fail.
    /// </summary>
    [ObservableProperty]
    private NavItemViewModel? _selectedNavItem = NavItemViewModel.Haupt.First(n => n.Section == BoardNavSection.Board);
    [ObservableProperty] private string _pageTitle = "Board";
    [ObservableProperty] private string _pageSubtitle = "";
    [ObservableProperty] private bool _showDispatchAction = true;
    [ObservableProperty] private string _systemStatusLine = "";
    /// <summary>
    /// Defaults for the board API. LoadApiSettings replaces port, token and interface choice with
    /// stored values; in inspection mode the constructor returns before that, so these defaults
    /// remain.
    /// </summary>
    [ObservableProperty] private int _apiPort = 7841;
    [ObservableProperty] private string _apiToken = "";
    [ObservableProperty] private bool _apiListenAllInterfaces = true;
    [ObservableProperty] private string _apiStatusLine = "API gestoppt";
    [ObservableProperty] private string _apiUrlHint = "";
    [ObservableProperty] private string _tailscaleApiUrl = "";
    [ObservableProperty] private string _lanApiUrl = "";
    [ObservableProperty] private string _mobilePwaUrl = "";
    [ObservableProperty] private string _remoteSetupLine = "";
    [ObservableProperty] private string _dispatchStatusLine = "Kein aktiver Dispatch";
    [ObservableProperty] private string _dispatchDetailJson = "—";
    /// <summary>
    /// Read once from CursorLauncher when the view model is built; later changes there are not
    /// reflected here.
    /// </summary>
    [ObservableProperty] private string _workerDataDir = CursorLauncher.WorkerDataDir;
    [ObservableProperty] private string _allLogsText = "";
    [ObservableProperty] private string _archiveDetailTitle = "";
    [ObservableProperty] private string _archiveDetailMeta = "";
    [ObservableProperty] private string _archiveDetailResult = "";
    [ObservableProperty] private string _archiveDetailLog = "";
    public ObservableCollection<RagEventRowViewModel> RagEventRows { get; } = new();

    [ObservableProperty] private string _ragExternalSinceDisplay = "";
    /// <summary>
    /// RAG statistic texts start as "—", "0", "0 T" or empty placeholders and keep them until
    /// statistics are computed.
    /// </summary>
    [ObservableProperty] private string _ragTotalSavedDisplay = "—";
    [ObservableProperty] private string _ragAvgPctDisplay = "—";
    [ObservableProperty] private string _ragTotalUsedDisplay = "—";
    [ObservableProperty] private string _ragSearchCountDisplay = "0";
    [ObservableProperty] private string _ragRulesBaselineDisplay = "—";
    [ObservableProperty] private string _ragCorpusBaselineDisplay = "—";
    [ObservableProperty] private string _ragMethodologyText = "";
    [ObservableProperty] private string _ragChartEmptyHint = "Noch keine Messdaten";
    [ObservableProperty] private string _ragOverallHeadlineDisplay = "";
    [ObservableProperty] private string _ragOverallDetailDisplay = "";
    [ObservableProperty] private string _ragCursorSessionsDisplay = "—";
    [ObservableProperty] private string _ragCursorTokensDisplay = "—";
    [ObservableProperty] private string _ragCursorNote = "";
    [ObservableProperty] private string _ragInternalOverviewTitle = "";
    [ObservableProperty] private string _ragInternalOverviewDetail = "";
    [ObservableProperty] private string _ragInternalCorpusShareDisplay = "—";
    [ObservableProperty] private string _ragSinceIntegrationDisplay = "";
    [ObservableProperty] private string _ragGlobalExternalDisplay = "0 T";
    [ObservableProperty] private string _ragGlobalLocalUsedDisplay = "0 T";
    [ObservableProperty] private string _ragGlobalAllInDisplay = "0 T";
    [ObservableProperty] private string _ragGlobalSavedDisplay = "0 T";
    [ObservableProperty] private string _ragGlobalHypotheticalDisplay = "0 T";
    [ObservableProperty] private string _ragGlobalSavingsPctDisplay = "—";
    [ObservableProperty] private string _ragGlobalFormulaDisplay = "";
    [ObservableProperty] private string _ragGlobalPeriodTitleDisplay = "";
    [ObservableProperty] private string _ragGlobalPeriodDetailDisplay = "";
    [ObservableProperty] private string _ragExternalHintDisplay = "";
    [ObservableProperty] private string _promptCompilerInput = "";
    [ObservableProperty] private string _promptCompilerOutput = "";
    [ObservableProperty] private string _promptCompilerStatus = "Roh-Frage eingeben, kompilieren, in Cursor einfügen (Strg+V).";
    [ObservableProperty] private string _promptCompilerMetaDisplay = "";
    [ObservableProperty] private string _compileSecurityLevelHint = "";
    [ObservableProperty] private string _youTubeTranscriptUrl = "";
    [ObservableProperty] private string _youTubeTranscriptLanguage = "de";
    [ObservableProperty] private string _youTubeTranscriptModel = "tiny";
    [ObservableProperty] private string _youTubeTranscriptSourceKind = "youtube";
    [ObservableProperty] private string _youTubeTranscriptSaveTitle = "";
    [ObservableProperty] private string _youTubeTranscriptStatus = "Bereit.";
    [ObservableProperty] private string _youTubeTranscriptLog = "";
    [ObservableProperty] private string _youTubeTranscriptPreview = "";
    [ObservableProperty] private string _youTubeTranscriptFileInfo = "";
    [ObservableProperty] private string _youTubeTranscriptArchiveStatus = "";
    public ObservableCollection<YouTubeTranscriptArchiveItemViewModel> YouTubeTranscriptArchive { get; } = new();
    public ObservableCollection<PromptCompilerHistoryItemViewModel> PromptCompilerHistory { get; } = new();
    [ObservableProperty]
    private string _promptCompilerHistoryHint = "Noch kein Verlauf — nach „Kompilieren“ erscheint hier dein Text mit aufklappbarer LorbeRo/RAG-Antwort.";
    [ObservableProperty] private string _textToSpeechInput = "";
    [ObservableProperty] private string _textToSpeechStatus = "Bereit.";
    [ObservableProperty] private string _textToSpeechFileInfo = "";
    public ObservableCollection<TtsVoiceOption> TextToSpeechVoices { get; } = new();
    [ObservableProperty] private string _hostingerDeployStatus = "Bereit.";
    [ObservableProperty] private string _hostingerDeployLog = "";
    /// <summary>
    /// Private readonly list kept apart from OffeneAngabenGruppen, which is the grouped collection
    /// the view binds to.
    /// </summary>
    private readonly List<OffeneAngabeItemViewModel> _offeneAngabeItems = new();
    [ObservableProperty] private string _offeneAngabenStatus = "";
    public ObservableCollection<OffeneAngabenGruppeViewModel> OffeneAngabenGruppen { get; } = new();
    [ObservableProperty] private string _sucheTestStatus = "Bereit.";
    [ObservableProperty] private string _sucheTestReport = "";
    /// <summary>
    /// Search-test file path and page URLs are copied from MasterSearchTestService's static values
    /// at construction; the revision number starts at 1 and Auswertung is shown first.
    /// </summary>
    [ObservableProperty] private string _sucheTestDataPath = MasterSearchTestService.DataFilePath;
    [ObservableProperty] private string _sucheTestUrl = MasterSearchTestService.TestHtmlUrl;
    [ObservableProperty] private string _sucheTestBrowseUrl = MasterSearchTestService.AuswertungHtmlUrl;
    [ObservableProperty] private int _sucheTestWebRevision = 1;
    [ObservableProperty] private bool _sucheTestShowingAuswertung = true;

    /// <summary>
    /// Plain properties with private setters, not generated ones: assigning them raises no change
    /// notification by itself, so the view only sees new values if OnPropertyChanged is called for
    /// them.
    /// </summary>
    public IReadOnlyList<TaskDiagramStep> SelectedTaskDiagram { get; private set; } = Array.Empty<TaskDiagramStep>();
    public string TaskDiagramCurrent { get; private set; } = "";
    public string TaskDiagramNext { get; private set; } = "";

    public MainViewModel()
    {
        // Created first, with NavigateFromDelegation as its callback, and its RunsRefreshed event
        // wired to RefreshBoardRunCards so the board's run cards follow delegation refreshes.
        Delegations = new DelegationsViewModel(NavigateFromDelegation);
        Delegations.RunsRefreshed += RefreshBoardRunCards;
        Mail = new MailViewModel(null, null, null, null);
        AppDiagnostics.Log("INIT", "MainViewModel initialisiert");

        // The first settings entry targets a tool (TokenRag) while the next two target navigation
        // sections (Dispatch, Skills), so this list mixes both kinds of destination.
        EinstellungenNavItems.Add(new WerkzeugNavItemViewModel
        {
            Group = WerkzeugNavGroup.Einstellungen,
            Tool = WerkzeugTool.TokenRag,
            Icon = "◔",
            Label = "Token & Wissen",
            Hint = "Bilanz & RAG-Statistik",
        });
        EinstellungenNavItems.Add(new WerkzeugNavItemViewModel
        {
            Group = WerkzeugNavGroup.Einstellungen,
            Section = BoardNavSection.Dispatch,
            Icon = "▶",
            Label = "Agent-Steuerung",
            Hint = "Cursor Worker & aktive Jobs",
        });
        EinstellungenNavItems.Add(new WerkzeugNavItemViewModel
        {
            Group = WerkzeugNavGroup.Einstellungen,
            Section = BoardNavSection.Skills,
            Icon = "◆",
            Label = "Regeln & Skills",
            Hint = "Cursor Rules & Anweisungen",
        });

        // All five tool entries set Tool and no Section, so each one opens a tool page.
        ToolNavItems.Add(new WerkzeugNavItemViewModel
        {
            Group = WerkzeugNavGroup.Tools,
            Tool = WerkzeugTool.OffeneAngaben,
            Icon = "✎",
            Label = "Offene Angaben",
            Hint = "Pflichtangaben eintragen, Stand sehen",
        });
        ToolNavItems.Add(new WerkzeugNavItemViewModel
        {
            Group = WerkzeugNavGroup.Tools,
            Tool = WerkzeugTool.YouTubeTranscript,
            Icon = "▷",
            Label = "Transkripte",
            Hint = "URL → TXT/SRT lokal",
        });
        ToolNavItems.Add(new WerkzeugNavItemViewModel
        {
            Group = WerkzeugNavGroup.Tools,
            Tool = WerkzeugTool.TextToSpeech,
            Icon = "♫",
            Label = "Vorlesen",
            Hint = "Live-Vorlesen & WAV-Export",
        });
        ToolNavItems.Add(new WerkzeugNavItemViewModel
        {
            Group = WerkzeugNavGroup.Tools,
            Tool = WerkzeugTool.HostingerDeploy,
            Icon = "⇪",
            Label = "Website",
            Hint = "Webseite sync & upload, Shop-Admin-Zugang, Beta-Zugang",
        });
        ToolNavItems.Add(new WerkzeugNavItemViewModel
        {
            Group = WerkzeugNavGroup.Tools,
            Tool = WerkzeugTool.SucheTest,
            Icon = "☑",
            Label = "Suchqualität",
            Hint = "Master-Testplan & Trefferlisten",
        });
        // Runs after both lists are complete so the selection state covers every entry; the
        // pipeline steps and default criteria are set up before either startup branch.
        UpdateWerkzeugNavSelection();
        InitializeChatPipelineSteps();
        EnsureDefaultAcceptanceCriteria();

        // Inspection mode shows the Delegations page and returns early: no board or API events are
        // subscribed, no settings are loaded, Reload, StartWatching and ApplyApiFromSettings are
        // skipped, and the board stays the empty default.
        if (InspectionMode.Enabled)
        {
            LoadInspectionData();
            UpdatePageChrome(BoardNavSection.Delegations);
            return;
        }

        // Board changes raised through BoardOperations and status changes of the shared
        // BoardApiHost both lead to UI refreshes through the handlers below.
        BoardOperations.BoardChanged += OnBoardChangedFromApi;
        BoardApiHost.Instance.StatusChanged += OnApiHostStatusChanged;
        // Settings load before Reload and before ApplyApiFromSettings(startOnly: true), which
        // needs the port, token and interface values. UpdatePageChrome falls back to the Board
        // section when no nav item is selected.
        LoadApiSettings();
        LoadCompileSecuritySettings();
        Reload();
        StartWatching();
        UpdatePageChrome(SelectedNavItem?.Section ?? BoardNavSection.Board);
        ApplyApiFromSettings(startOnly: true);
    }

    private void OnBoardChangedFromApi()
    {
        // BeginInvoke queues Reload on the application dispatcher without blocking the thread that
        // raised the event, so the bound collections are rebuilt on the UI thread.
        Application.Current.Dispatcher.BeginInvoke(new Action(Reload));
    }

    private void OnApiHostStatusChanged()
    {
        // Same pattern as the board handler: the status text refresh is queued onto the UI thread.
        Application.Current.Dispatcher.BeginInvoke(new Action(UpdateApiStatus));
    }

    /// <summary>
    /// Forces the API on. ApiEnabled is always set to true, and a stored Enabled of false is
    /// flipped and saved back, so a disabled flag never survives a load. For example, stored
    /// Enabled=false with Port 9000 leaves the store at Enabled=true and ApiPort at 9000. The port,
    /// token and interface choice are then copied and the status line is refreshed.
    /// </summary>
    private void LoadApiSettings()
    {
        var s = BoardApiSettingsStore.Load();
        ApiEnabled = true;
        if (!s.Enabled)
        {
            s.Enabled = true;
            BoardApiSettingsStore.Save(s);
        }

        ApiPort = s.Port;
        ApiToken = s.ApiToken;
        ApiListenAllInterfaces = s.ListenAllInterfaces;
        UpdateApiStatus();
    }

    /// <summary>
    /// Picks the option whose Id matches the stored level. If none matches, it falls back to the
    /// second entry of CompileSecurityLevelOption.All, which needs at least two options to exist.
    /// For example, an unknown stored id selects All[1]. The hint is updated afterwards.
    /// </summary>
    private void LoadCompileSecuritySettings()
    {
        var level = CompileSecuritySettingsStore.LoadLevel();
        SelectedCompileSecurityLevel = CompileSecurityLevelOption.All.FirstOrDefault(o => o.Id == level)
                                       ?? CompileSecurityLevelOption.All[1];
        UpdateCompileSecurityLevelHint();
    }

    private void UpdateCompileSecurityLevelHint()
    {
        // An empty string is shown when no level is selected.
        CompileSecurityLevelHint = SelectedCompileSecurityLevel?.Hint ?? "";
    }
}
