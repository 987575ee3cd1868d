using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalriVo.Models;
using GalriVo.Services;
using Microsoft.Web.WebView2.Wpf;

namespace GalriVo.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isHostingerDeployRunning;

    [ObservableProperty]
    private bool _isMailPage;

    [ObservableProperty]
    private OffeneAngabenFilterMode _offeneAngabenFilter;

    [ObservableProperty]
    private string _offeneAngabenStatus;

    [ObservableProperty]
    private int _offeneAngabenCountOffen;

    [ObservableProperty]
    private int _offeneAngabenCountEingetragen;

    [ObservableProperty]
    private int _offeneAngabenCountUebernommen;

    [ObservableProperty]
    private int _offeneAngabenCountNichtNoetig;

    [ObservableProperty]
    private bool _sucheTestAutoFillRunning;

    [ObservableProperty]
    private string _sucheTestStatus;

    [ObservableProperty]
    private string _sucheTestReport;

    [ObservableProperty]
    private string _sucheTestDataPath;

    [ObservableProperty]
    private string _sucheTestUrl;

    [ObservableProperty]
    private string _sucheTestBrowseUrl;

    [ObservableProperty]
    private int _sucheTestWebRevision;

    [ObservableProperty]
    private bool _sucheTestShowingAuswertung;

    /// <summary>
    /// Any change of the usage period rebuilds the usage table from scratch, so the table never
    /// shows rows from an earlier period.
    /// </summary>
    partial void OnAgentUsagePeriodIndexChanged(int value) => RebuildAgentUsageTable();

    /// <summary>
    /// A board item is either a task card or a delegation row. Assigning SelectedTask with "as"
    /// clears the task selection whenever a delegation row is picked.
    /// </summary>
    partial void OnSelectedBoardItemChanged(object? value)
    {
        SelectedTask = value as TaskCardViewModel;
        // Choosing a delegation row opens its log at once. A missing log path or file is ignored
        // silently.
        if (value is DelegationProgress row)
        {
            OpenAgentRun(row);
        }
    }

    partial void OnSelectedTaskChanged(TaskCardViewModel? value)
    {
        // This sync-back only writes when it sets a task or clears an existing task selection.
        // Clearing SelectedTask must not wipe a delegation row that was just selected in
        // SelectedBoardItem.
        if (value is not null || SelectedBoardItem is TaskCardViewModel)
        {
            SelectedBoardItem = value;
        }

        UpdateDetailPanel(value);
        UpdateTaskDiagram(value?.Task);
        UpdateActionButtons();

        if (IsBoardPage && value is not null)
        {
            IsBoardTaskFormEditMode = true;
            LoadBoardTaskFormFromCard(value);
        }

        // The chat context is reloaded only when the task id really changes, compared
        // case-insensitively. The draft for the previous task is saved before the new context is
        // loaded, so switching tasks keeps unsent compiler input.
        if (IsChatPage)
        {
            var taskId = value?.Id;
            if (!string.Equals(taskId, _lastChatContextTaskId, StringComparison.OrdinalIgnoreCase))
            {
                SavePromptCompilerDraftForCurrentTask();
                LoadChatTaskContext(value);
                // Recorded last, so a null selection is stored as null and a later re-selection of
                // any task counts as a change.
                _lastChatContextTaskId = taskId;
            }
        }

        OnPropertyChanged(nameof(HasSelectedTask));
        OnPropertyChanged(nameof(CanUseEditBoardTaskForm));
    }

    partial void OnIsBoardTaskFormEditModeChanged(bool value) => OnPropertyChanged(nameof(BoardTaskFormTitle));

    partial void OnSelectedProjectCardChanged(ProjectCardViewModel? value) => UpdateProjectDetail(value);

    partial void OnSelectedInstructionChanged(InstructionCardViewModel? value) => UpdateInstructionDetail(value);

    partial void OnSelectedNavItemChanged(NavItemViewModel? value)
    {
        // Null selections are ignored, so clearing the nav list leaves the current page and tool
        // flags as they are.
        if (value is null) return;
        IsToolsNavActive = false;
        IsEinstellungenNavActive = false;
        _activeWerkzeugNavItem = null;
        UpdateWerkzeugNavSelection();
        OnPropertyChanged(nameof(IsMehrSectionActive));
        UpdatePageChrome(value.Section);

        // In inspection mode the page chrome is updated but nothing is loaded or refreshed: no
        // archive, no project metadata, no chat entry.
        if (InspectionMode.Enabled)
        {
            return;
        }

        if (value.Section is BoardNavSection.Projekte or BoardNavSection.Archiv)
        {
            IsMehrNavExpanded = true;
        }

        // The archive is loaded lazily, only while it is empty. Later visits reuse the existing
        // list until it is refreshed elsewhere.
        if (value.Section == BoardNavSection.Archiv && ArchivedTasks.Count == 0)
        {
            RefreshArchive();
        }

        if (value.Section == BoardNavSection.Projekte)
        {
            // The call is not awaited; the page switch continues while project metadata loads.
            RefreshProjectMetadataAsync();
        }

        if (value.Section == BoardNavSection.Chat)
        {
            EnterChatPage();
        }
    }

    partial void OnSelectedArchivedTaskChanged(TaskCardViewModel? value) => UpdateArchiveDetail(value);

    partial void OnIsRagAnalyticsPageChanged(bool value) => NotifyWerkzeugVisibilityChanged();

    partial void OnSelectedWerkzeugChanged(WerkzeugTool value)
    {
        UpdateWerkzeugNavSelection();
        NotifyWerkzeugVisibilityChanged();
        if (IsRagAnalyticsPage)
        {
            ApplyWerkzeugPageSubtitle();
        }
    }

    /// <summary>
    /// Each edit drops the compiled fingerprint unless the text still matches it, updates the
    /// buttons and schedules a draft save.
    /// </summary>
    partial void OnPromptCompilerInputChanged(string value)
    {
        InvalidateCompiledFingerprintUnlessMatches(value);
        UpdateActionButtons();
        SchedulePromptCompilerDraftSave();
    }

    partial void OnPromptCompilerOutputChanged(string value) => OnPropertyChanged(nameof(HasCompiledPromptOutput));

    partial void OnIsPromptCompilerRunningChanged(bool value) => CompilePromptCommand.NotifyCanExecuteChanged();

    partial void OnSelectedCompileSecurityLevelChanged(CompileSecurityLevelOption? value)
    {
        // A null level is neither saved nor hints updated, and the fingerprint stays valid.
        if (value is null)
        {
            return;
        }

        CompileSecuritySettingsStore.SaveLevel(value.Id);
        UpdateCompileSecurityLevelHint();
        // Clearing the fingerprint makes the current output count as stale, so the prompt has to
        // be compiled again for the new level.
        _compiledInputFingerprint = null;
        PromptCompilerStatus = "Stufe „" + value.Label + "“ — bitte neu kompilieren, damit der Prompt passt.";
    }

    partial void OnYouTubeTranscriptSourceKindChanged(string value) =>
        OnPropertyChanged(nameof(IsYouTubeWhisperSource));

    partial void OnIsYouTubeTranscriptRunningChanged(bool value)
    {
        RunYouTubeTranscriptCommand.NotifyCanExecuteChanged();
        CancelYouTubeTranscriptCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsTextToSpeechRunningChanged(bool value) => RunTextToSpeechCommand.NotifyCanExecuteChanged();

    /// <summary>
    /// All Hostinger commands depend on the running flag, so each must re-evaluate CanExecute when
    /// a deploy starts or ends.
    /// </summary>
    partial void OnIsHostingerDeployRunningChanged(bool value)
    {
        HostingerApplySetupCommand.NotifyCanExecuteChanged();
        HostingerCompareCommand.NotifyCanExecuteChanged();
        HostingerSyncCommand.NotifyCanExecuteChanged();
        HostingerDeployCommand.NotifyCanExecuteChanged();
        HostingerAllInOneCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsMailPageChanged(bool value) => Mail.SetPageActive(value);

    partial void OnOffeneAngabenFilterChanged(OffeneAngabenFilterMode value)
    {
        NotifyOffeneAngabenFilterUi();
        RebuildOffeneAngabenGruppen();
    }

    [RelayCommand]
    private void SaveClaudeLimitSnapshot()
    {
        // Without a visible sidebar name nothing is stored. The user is asked to open the context
        // menu first.
        var localName = ResolveClaudeUsageLocalName();
        if (string.IsNullOrWhiteSpace(localName))
        {
            ClaudeUsageStatus = "In der Claude-Desktop-Seitenleiste ist kein Name erkennbar. Bitte zuerst dein Kontextmenü über deinem Namen öffnen, dann hier noch einmal zur Prüfung klicken.";
            return;
        }

        var entry = new ClaudeUsageEntry
        {
            Name = localName,
            Source = "Claude-Desktop-Kontextmenü",
            SidebarName = localName
        };
        // The name is merged into the stored entry list now, while the usage values are only saved
        // later by a separate user action.
        _availableClaudeUsageEntries = ClaudeUsageStore.UpsertLocalName(_availableClaudeUsageEntries, localName);

        // The candidate list is replaced with just this single entry.
        ClaudeUsageCandidates.Clear();
        ClaudeUsageCandidates.Add(entry);
        AssignSelectedClaudeEntry(entry,
            $"Sichtbarer Name „{localName}“ erkannt. Werte bitte erst prüfen und dann mit \"Limit neu laden\" oder \"Als letzten Stand setzen\" speichern.");
    }

    [RelayCommand]
    private async Task ReloadAgentUsageAsync()
    {
        await LoadAgentUsageAsync();
    }

    [RelayCommand]
    private void OpenAgentRun(DelegationProgress? row)
    {
        if (row is null || string.IsNullOrWhiteSpace(row.LogPath))
        {
            return;
        }

        // Relative log paths are resolved against the board root, not the working directory.
        var path = Path.IsPathRooted(row.LogPath)
            ? row.LogPath
            : RuntimePaths.Combine(BoardWorkspaceLayout.ResolveBoardRootPath(BoardPath), row.LogPath);
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            RuntimePaths.StartPath(path);
            StatusText = "Regie-Log geöffnet: " + row.AgentId;
        }
        catch (Exception ex)
        {
            StatusText = "Regie-Log konnte nicht geöffnet werden: " + ex.Message;
        }
    }

    [RelayCommand]
    private void OpenRemoteSetup()
    {
        if (!ApiServerService.OpenSetupUi(ApiPort))
        {
            ApiStatus = RemoteSetupAutoStarted
                ? $"Browsersoftware-Fernzugriff wird gestartet… Setup-Seite http://localhost:{ApiPort}/setup — nach wenigen Sekunden erneut versuchen."
                : "Browsersoftware-Fernzugriff ist nicht aktiv. Bitte „APP-Einstellung anwenden“ klicken — der Server wird danach automatisch gestartet.";
        }
    }

    [RelayCommand]
    private void RunAdminRemoteSetup()
    {
        try
        {
            var scriptPath = ResolveRemoteSetupScriptPath();
            if (!File.Exists(scriptPath))
            {
                ApiStatus = "remote-setup.bat wurde nicht gefunden. Browsersoftware-Fernzugriff prüfen.";
                return;
            }

            // Old exit files are removed before launch, so any that appear later belong to this
            // run.
            CleanRemoteSetupExitFiles();
            RuntimePaths.StartPath(scriptPath);
            ApiStatus = "remote-setup.bat als Administrator gestartet (oder UAC-Dialog). Danach \"Browsersoftware-Fernzugriff prüfen\".";
        }
        catch (Exception ex)
        {
            ApiStatus = "Administrator-Skript konnte nicht gestartet werden: " + ex.Message;
        }
    }

    [RelayCommand]
    private void BuildHostingerPackage()
    {
        HostingerConnectionStatus = "Bitte nutze stattdessen die Buttons \"Alles auf Hostinger arbeiten\", \"Status prüfen\", \"Abgleichen\" oder \"Veröffentlichen\". Das Erstellen des lokalen Hosting-Pakets ist entfallen — der Abgleich und das Hochladen erfolgen direkt gegen Hostinger.";
    }

    [RelayCommand]
    private void CopyMobilePwaUrl()
    {
        var url = BuildPhonePwaUrl();
        if (string.IsNullOrWhiteSpace(url))
        {
            HostingerConnectionStatus = "Phone-PWA-URL konnte nicht erstellt werden.";
            return;
        }

        Clipboard.SetText(url);
        HostingerConnectionStatus = "Phone-PWA-URL in die Zwischenablage kopiert: " + url;
    }

    [RelayCommand]
    private void RegenerateApiToken()
    {
        // A new token is saved right away. Devices set up with the old token have to be updated.
        ApiToken = ApiTokenGenerator.Generate();
        SaveApiTokenToConfig(ApiToken);
        ApiStatus = "Neuer Token erzeugt und gespeichert. Bitte aktualisierte Setup-Link oder Token auf allen Geraeten eintragen.";
    }

    [RelayCommand]
    private void CopyApiToken()
    {
        if (string.IsNullOrWhiteSpace(ApiToken))
        {
            ApiStatus = "Noch kein Token vorhanden — erst „Browsersoftware-Fernzugriff neu starten“.";
            return;
        }

        Clipboard.SetText(ApiToken);
        ApiStatus = "API-Token in die Zwischenablage kopiert.";
    }

    [RelayCommand]
    private void OpenMobilePwaFolder()
    {
        try
        {
            var url = BuildPhonePwaUrl();
            var folderUrl = HostingerMobileAccessUrl;
            // The URL is cut after its last slash, so the folder is opened instead of the file.
            // Example: ".../app/index.html" becomes ".../app/". If the URL cannot be built, the
            // configured mobile access URL is used instead.
            if (!string.IsNullOrWhiteSpace(url))
            {
                folderUrl = url[..(url.LastIndexOf('/') + 1)];
            }

            RuntimePaths.StartPath(folderUrl);
        }
        catch (Exception ex)
        {
            HostingerConnectionStatus = "Hinweis: " + ex.Message;
        }
    }

    [RelayCommand]
    private void GoToBoard()
    {
        WindowTitle = BoardWindowTitle();
    }
}
