/*
 * Handles the remote API setup and the main window's navigation for the main view model.
 * ApplyApiSettings checks the port, then ApplyApiFromSettings builds and saves the settings and
 * starts or stops the shared BoardApiHost instance. If the start fails, it turns the API off again
 * and saves that, and UpdateApiStatus then refreshes every status line from
 * RemoteSetupService.Evaluate. Navigation moves between the main nav items and the tool and
 * settings items: opening a tool or settings item clears SelectedNavItem, sets the group flags and
 * refreshes that tool's panel. The cursor usage import commands first build a RAG summary, pass
 * its first event time to the importer as a lower bound, and can offer a forced reload afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalriVo.Models;
using GalriVo.Services;
using System.Windows;

namespace GalriVo.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Order decides the label: a jury that ran and rejected wins first. A run that approved with
    /// JuryMs above zero reports OK with its timing. Every other case, whether skipped or approved
    /// with JuryMs of zero or less, falls back to SecurityLabel, or "Stufe" when that is null.
    /// </summary>
    private static string FormatCompileJuryMeta(PromptCompileResult result)
    {
        if (!result.JurySkipped && !result.JuryApproved)
            return $"Jury ABGELEHNT ({result.JuryRisk})";
        if (!result.JurySkipped && result.JuryMs > 0)
            return $"Jury OK ({result.JuryRisk}, {result.JuryMs} ms)";
        return $"Jury aus ({result.SecurityLabel ?? "Stufe"})";
    }

    /// <summary>
    /// RemoteSetupLine is set before the ApiEnabled check, so it stays current even while the API
    /// is off. ApiUrlHint prefers the Tailscale URL, then the LAN URL, then a placeholder text
    /// built from ApiPort.
    /// </summary>
    private void UpdateApiStatus()
    {
        ApiStatusLine = BoardApiHost.Instance.StatusMessage;
        RemoteSetupStatus status = RemoteSetupService.Evaluate(ApiPort);
        TailscaleApiUrl = status.TailscaleApiUrl;
        LanApiUrl = status.LanApiUrl;
        MobilePwaUrl = status.MobilePwaUrl;
        RemoteSetupLine = status.ReadyForBiergarten
            ? "Remote bereit (Tailscale + API)"
            : BuildRemoteSetupLine(status);

        if (!ApiEnabled)
        {
            ApiUrlHint = "Remote-API aus — PWA kann nicht verbinden.";
            return;
        }

        if (!string.IsNullOrWhiteSpace(status.TailscaleApiUrl))
            ApiUrlHint = $"Tailscale: {status.TailscaleApiUrl}/api/health · PWA: {status.MobilePwaUrl}";
        else if (!string.IsNullOrWhiteSpace(status.LanApiUrl))
            ApiUrlHint = $"LAN: {status.LanApiUrl}/api/health · PWA: {status.MobilePwaUrl}";
        else
            ApiUrlHint = $"Handy-URL: http://<PC-IP>:{ApiPort}/mobile/  (Tailscale installieren)";
    }

    /// <summary>
    /// Collects the missing steps in a fixed order. Example: the URL ACL is fine but the firewall
    /// check fails, the tool is installed but has no IP, and the API is running; the result is
    /// "Offen: Admin-Setup, Tailscale verbinden". The connect step is only listed when the install
    /// step is not. If no gap is found, the fallback text is returned.
    /// </summary>
    private static string BuildRemoteSetupLine(RemoteSetupStatus s)
    {
        var gaps = new List<string>();
        if (!s.UrlAclOk || !s.FirewallOk)
            gaps.Add("Admin-Setup");
        if (!s.TailscaleInstalled)
            gaps.Add("Tailscale PC");
        else if (string.IsNullOrWhiteSpace(s.TailscaleIp))
            gaps.Add("Tailscale verbinden");
        if (!s.ApiRunning)
            gaps.Add("API aktivieren");
        return gaps.Count == 0
            ? "Fast fertig — Setup-Assistent öffnen"
            : "Offen: " + string.Join(", ", gaps);
    }

    [RelayCommand]
    private void ApplyApiSettings()
    {
        // Ports below 1024 are rejected as well as those above 65535, and nothing is saved or
        // applied in that case.
        if (ApiPort is < 1024 or > 65535)
        {
            MessageBox.Show("Port muss zwischen 1024 und 65535 liegen.", "Remote-API", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // startOnly is false here, so a failed start shows a dialog as well as being logged.
        ApplyApiFromSettings(startOnly: false);
        // ApiEnabled is read after the apply, and a failed start has already set it to false, so
        // the summary then says the API was stopped.
        SummaryText = ApiEnabled
            ? $"Remote-API aktiv (Port {ApiPort})."
            : "Remote-API gestoppt.";
    }

    private void ApplyApiFromSettings(bool startOnly)
    {
        // A blank token is replaced with a new GUID in "N" format (32 hex digits without dashes).
        // It is written back to ApiToken before saving, so the shown token and the stored token
        // match.
        var settings = new BoardApiSettings
        {
            Enabled = ApiEnabled,
            Port = ApiPort,
            ApiToken = string.IsNullOrWhiteSpace(ApiToken)
                ? Guid.NewGuid().ToString("N")
                : ApiToken!,
            ListenAllInterfaces = ApiListenAllInterfaces,
        };

        ApiToken = settings.ApiToken;
        // The settings are saved before the host is started. A failing start is therefore stored
        // as enabled at first, then saved again as disabled in the catch block.
        BoardApiSettingsStore.Save(settings);

        try
        {
            if (settings.Enabled)
                BoardApiHost.Instance.ApplySettings(settings);
            else
                BoardApiHost.Instance.Stop();
        }
        catch (Exception ex)
        {
            AppDiagnostics.LogException("API", ex, "API starten");
            // With startOnly true the failure is only logged, with no dialog; the disabling below
            // happens in both modes.
            if (!startOnly)
            {
                MessageBox.Show(
                    $"API konnte nicht gestartet werden:\n{ex.Message}\n\nFür Tailscale/LAN ggf. tools\\Setup-BoardApiUrlAcl.ps1 als Admin ausführen.",
                    "Remote-API",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            // The property and the stored settings are both set to disabled, so a later apply or
            // load does not try the failing start again.
            ApiEnabled = false;
            settings.Enabled = false;
            BoardApiSettingsStore.Save(settings);
        }

        // The PWA auto-config is written only when the host reports that it is running after the
        // attempt.
        if (settings.Enabled && BoardApiHost.Instance.IsRunning)
            RemoteSetupService.WritePwaAutoConfig(settings);

        // The status refresh runs on both the success path and the failure path.
        UpdateApiStatus();
    }

    [RelayCommand]
    private void OpenRemoteSetup()
    {
        AppDiagnostics.Log("UI", "Remote-Setup-Wizard geöffnet");
        new GalriVo.Views.RemoteSetupWindow(this)
        {
            Owner = Application.Current.MainWindow,
        }.Show();
    }

    [RelayCommand]
    private void RunAdminRemoteSetup()
    {
        // False covers both a missing script and a cancelled elevation. On success the user still
        // has to confirm the prompt and then apply the settings.
        if (RemoteSetupService.RunAdminSetupScript(ApiPort))
        {
            SummaryText = "Admin-Setup gestartet — UAC bestätigen, dann „Übernehmen“.";
            return;
        }

        MessageBox.Show("Setup-Skript nicht gefunden oder UAC abgebrochen.", "Remote-Setup", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    [RelayCommand]
    private void BuildHostingerPackage()
    {
        try
        {
            // The returned zip path is shown in both the summary and the dialog. Any exception is
            // logged under SETUP and shown as an error.
            var zip = RemoteSetupService.BuildHostingerPackage();
            SummaryText = $"Hostinger-Paket: {zip}";
            MessageBox.Show($"ZIP erstellt:\n{zip}", "Hostinger", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            AppDiagnostics.LogException("SETUP", ex, "Hostinger-Paket");
            MessageBox.Show(ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void CopyMobilePwaUrl()
    {
        // MobilePwaUrl is filled by UpdateApiStatus and stays empty while no address is known.
        if (string.IsNullOrWhiteSpace(MobilePwaUrl))
        {
            MessageBox.Show("API muss laufen und eine IP erkannt werden.", "PWA-URL", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // When the clipboard is busy, the URL is shown in the dialog so it can be copied by hand.
        if (!ClipboardHelper.TrySetText(MobilePwaUrl))
        {
            MessageBox.Show($"Zwischenablage belegt — URL manuell kopieren:\n{MobilePwaUrl}", "PWA-URL", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        SummaryText = "PWA-URL kopiert.";
    }

    [RelayCommand]
    private void RegenerateApiToken()
    {
        // The stored settings are passed to RegenerateToken, and the token it returns replaces
        // ApiToken. The host is re-applied only while the API is enabled, so a running host
        // switches to the new token.
        var settings = BoardApiSettingsStore.Load();
        ApiToken = BoardApiSettingsStore.RegenerateToken(settings);
        if (ApiEnabled)
            ApplyApiFromSettings(startOnly: false);
        SummaryText = "API-Token neu erzeugt — in der Handy-PWA aktualisieren.";
    }

    [RelayCommand]
    private void CopyApiToken()
    {
        // A blank token is ignored silently, with no message.
        if (string.IsNullOrWhiteSpace(ApiToken))
            return;
        if (!ClipboardHelper.TrySetText(ApiToken))
        {
            SummaryText = "Zwischenablage belegt — Token konnte nicht kopiert werden.";
            return;
        }

        SummaryText = "API-Token in Zwischenablage kopiert.";
    }

    [RelayCommand]
    private void OpenMobilePwaFolder()
    {
        // The folder under the app root is created if it is missing, so the shell open below has a
        // target; UseShellExecute opens the directory through the shell.
        var path = Path.Combine(AppDiagnostics.AppRootDirectory, "mobile-pwa");
        Directory.CreateDirectory(path);
        Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
    }

    /// <summary>
    /// Chooses the chat context by priority: the selected board task first, then a fresh draft when
    /// there is no active chat task id, and otherwise the active task found through FindCard. After
    /// that the compiler panel and then the pipeline steps are refreshed.
    /// </summary>
    private void EnterChatPage()
    {
        if (SelectedTask is not null)
        {
            LoadChatTaskContext(SelectedTask);
        }
        else if (_activeChatTaskId is null)
        {
            ResetChatTaskDraft();
        }
        else
        {
            LoadChatTaskContext(FindCard(_activeChatTaskId));
        }

        RefreshPromptCompilerPanel();
        UpdateChatPipelineSteps();
    }

    [RelayCommand]
    private void GoToBoard()
    {
        SelectedNavItem = NavItemViewModel.Haupt.First(n => n.Section == BoardNavSection.Board);
    }

    [RelayCommand]
    private void OpenChatPage()
    {
        // Unlike EnterChatPage, nothing is reloaded when a chat task is already active and no
        // board task is selected, so the current chat context is kept.
        if (SelectedTask is not null)
            LoadChatTaskContext(SelectedTask);
        else if (_activeChatTaskId is null)
            ResetChatTaskDraft();

        SelectedNavItem = NavItemViewModel.Haupt.First(n => n.Section == BoardNavSection.Chat);
    }

    [RelayCommand]
    private void OpenChatForSelectedTask()
    {
        // A board selection is required; without one, an info dialog is shown and the page does
        // not change.
        if (SelectedTask is null)
        {
            MessageBox.Show("Bitte zuerst eine Aufgabe im Board auswählen.", "Chat", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        LoadChatTaskContext(SelectedTask);
        SelectedNavItem = NavItemViewModel.Haupt.First(n => n.Section == BoardNavSection.Chat);
    }

    [RelayCommand]
    private void OpenActivityLog()
    {
        // The log view has its own handling here: both group flags, the active tool item and
        // SelectedNavItem are cleared. IsMehrSectionActive is raised directly, and then the chrome
        // is set to Logs before the logs are built.
        IsToolsNavActive = false;
        IsEinstellungenNavActive = false;
        _activeWerkzeugNavItem = null;
        UpdateWerkzeugNavSelection();
        SelectedNavItem = null;
        OnPropertyChanged(nameof(IsMehrSectionActive));
        UpdatePageChrome(BoardNavSection.Logs);
        BuildLogs();
    }

    public void OpenNavSection(BoardNavSection section)
    {
        // Four sections are routed to special handlers. RagAnalytics opens the TokenRag tool,
        // Dispatch and Skills open their entries in EinstellungenNavItems (First throws if an
        // entry is missing), and Logs opens the activity log. Any other section is looked up in
        // NavItemViewModel.All and ignored if it is not found.
        if (section == BoardNavSection.RagAnalytics)
        {
            OpenWerkzeugByTool(WerkzeugTool.TokenRag);
            return;
        }

        if (section == BoardNavSection.Dispatch)
        {
            OpenWerkzeugNavItem(EinstellungenNavItems.First(w => w.Section == BoardNavSection.Dispatch));
            return;
        }

        if (section == BoardNavSection.Skills)
        {
            OpenWerkzeugNavItem(EinstellungenNavItems.First(w => w.Section == BoardNavSection.Skills));
            return;
        }

        if (section == BoardNavSection.Logs)
        {
            OpenActivityLog();
            return;
        }

        var navItem = NavItemViewModel.All.FirstOrDefault(n => n.Section == section);
        if (navItem is not null)
            SelectedNavItem = navItem;
    }

    public void OpenWerkzeugByTool(WerkzeugTool tool)
    {
        // The tool list is searched before the settings list, and a tool found in neither list is
        // ignored.
        var item = ToolNavItems.FirstOrDefault(w => w.Tool == tool)
                   ?? EinstellungenNavItems.FirstOrDefault(w => w.Tool == tool);
        if (item is not null)
            OpenWerkzeugNavItem(item);
    }

    [RelayCommand]
    private void OpenWerkzeug(WerkzeugNavItemViewModel item)
    {
        OpenWerkzeugNavItem(item);
    }

    private void OpenWerkzeugNavItem(WerkzeugNavItemViewModel item)
    {
        // The main nav selection is cleared first. The two group flags come from item.Group, so at
        // most one of them is true. A null group leaves both flags false but expands the settings
        // group, while the other group's expansion state is left unchanged.
        SelectedNavItem = null;
        OnPropertyChanged(nameof(IsMehrSectionActive));
        IsToolsNavActive = item.Group == WerkzeugNavGroup.Tools;
        IsEinstellungenNavActive = item.Group == WerkzeugNavGroup.Einstellungen;
        if (item.Group == WerkzeugNavGroup.Tools)
            IsToolsNavExpanded = true;
        else
            IsEinstellungenNavExpanded = true;

        // The active item has to be stored before UpdateWerkzeugNavSelection runs, because that
        // method compares each item against it.
        _activeWerkzeugNavItem = item;
        UpdateWerkzeugNavSelection();

        // Dispatch and Skills items set their own chrome and return early, so SelectedWerkzeug
        // keeps its previous value.
        if (item.Section == BoardNavSection.Dispatch)
        {
            UpdatePageChrome(BoardNavSection.Dispatch);
            if (Application.Current.MainWindow is MainWindow dispatchWindow)
                dispatchWindow.ScrollNavGroupIntoView(item.Group ?? WerkzeugNavGroup.Einstellungen);
            return;
        }

        if (item.Section == BoardNavSection.Skills)
        {
            UpdatePageChrome(BoardNavSection.Skills);
            // The instructions are loaded only when both lists are empty, so opening the page
            // again keeps the lists that are already loaded.
            if (GeneralInstructions.Count == 0 && ProjectInstructions.Count == 0)
                RefreshInstructions();
            if (Application.Current.MainWindow is MainWindow skillsWindow)
                skillsWindow.ScrollNavGroupIntoView(item.Group ?? WerkzeugNavGroup.Einstellungen);
            return;
        }

        // A null Tool becomes the enum's default value. Any tool not matched below, TextToSpeech
        // included, falls through to the text-to-speech refresh.
        SelectedWerkzeug = item.Tool.GetValueOrDefault();
        UpdatePageChrome(BoardNavSection.RagAnalytics);
        if (SelectedWerkzeug == WerkzeugTool.TokenRag)
            RefreshRagAnalytics();
        else if (SelectedWerkzeug == WerkzeugTool.YouTubeTranscript)
            RefreshYouTubeTranscriptPanel();
        else if (SelectedWerkzeug == WerkzeugTool.HostingerDeploy)
            RefreshHostingerDeployPanel();
        else if (SelectedWerkzeug == WerkzeugTool.SucheTest)
            RefreshSucheTestPanel();
        else if (SelectedWerkzeug == WerkzeugTool.OffeneAngaben)
            RefreshOffeneAngabenPanel();
        else
            RefreshTextToSpeechPanel();

        // The scroll runs only when the main window is a MainWindow, and a null group is treated
        // as the settings group.
        if (Application.Current.MainWindow is MainWindow mainWindow)
            mainWindow.ScrollNavGroupIntoView(item.Group ?? WerkzeugNavGroup.Einstellungen);
    }

    /// <summary>
    /// An item is highlighted only when it is the active item and its list's group flag is set;
    /// every other item is cleared.
    /// </summary>
    private void UpdateWerkzeugNavSelection()
    {
        foreach (var item in ToolNavItems)
            item.IsSelected = IsToolsNavActive && item == _activeWerkzeugNavItem;
        foreach (var item in EinstellungenNavItems)
            item.IsSelected = IsEinstellungenNavActive && item == _activeWerkzeugNavItem;
    }

    /// <summary>
    /// The six visibility properties below are computed, so they raise no change event themselves.
    /// They depend on IsRagAnalyticsPage and SelectedWerkzeug and need this notification whenever
    /// either of those changes.
    /// </summary>
    private void NotifyWerkzeugVisibilityChanged()
    {
        OnPropertyChanged(nameof(IsTokenWerkzeugVisible));
        OnPropertyChanged(nameof(IsYouTubeWerkzeugVisible));
        OnPropertyChanged(nameof(IsTextToSpeechWerkzeugVisible));
        OnPropertyChanged(nameof(IsHostingerDeployWerkzeugVisible));
        OnPropertyChanged(nameof(IsSucheTestWerkzeugVisible));
        OnPropertyChanged(nameof(IsOffeneAngabenWerkzeugVisible));
    }

    /// <summary>
    /// Each flag needs both the tools page and the matching tool, so at most one of the six is true
    /// at a time.
    /// </summary>
    public bool IsTokenWerkzeugVisible =>
        IsRagAnalyticsPage && SelectedWerkzeug == WerkzeugTool.TokenRag;

    public bool IsYouTubeWerkzeugVisible =>
        IsRagAnalyticsPage && SelectedWerkzeug == WerkzeugTool.YouTubeTranscript;

    public bool IsTextToSpeechWerkzeugVisible =>
        IsRagAnalyticsPage && SelectedWerkzeug == WerkzeugTool.TextToSpeech;

    public bool IsHostingerDeployWerkzeugVisible =>
        IsRagAnalyticsPage && SelectedWerkzeug == WerkzeugTool.HostingerDeploy;

    public bool IsSucheTestWerkzeugVisible =>
        IsRagAnalyticsPage && SelectedWerkzeug == WerkzeugTool.SucheTest;

    public bool IsOffeneAngabenWerkzeugVisible =>
        IsRagAnalyticsPage && SelectedWerkzeug == WerkzeugTool.OffeneAngaben;

    private void ApplyWerkzeugPageSubtitle()
    {
        // Tool values not listed fall back to a generic title and subtitle. The TokenRag subtitle
        // shows the date from RagExternalSinceDisplay when it is set.
        PageTitle = SelectedWerkzeug switch
        {
            WerkzeugTool.TokenRag => "Token & Wissen",
            WerkzeugTool.YouTubeTranscript => "Transkripte",
            WerkzeugTool.TextToSpeech => "Vorlesen",
            WerkzeugTool.HostingerDeploy => "Website",
            WerkzeugTool.SucheTest => "Suchqualität",
            WerkzeugTool.OffeneAngaben => "Offene Angaben",
            _ => "Werkzeug",
        };

        PageSubtitle = SelectedWerkzeug switch
        {
            WerkzeugTool.TokenRag =>
                string.IsNullOrWhiteSpace(RagExternalSinceDisplay)
                    ? "Cursor-Verbrauch & interne RAG-Ersparnis."
                    : $"{RagExternalSinceDisplay} · Cursor-Usage nur ab diesem Datum.",
            WerkzeugTool.YouTubeTranscript =>
                "Schritt 1: fertigen Text einfügen und speichern. Schritt 2 (optional): URL → lokale Whisper-Transkription.",
            WerkzeugTool.TextToSpeech =>
                "Text eingeben — Windows-Sprachausgabe erzeugt lokal eine WAV-Datei (offline, keine Cloud).",
            WerkzeugTool.HostingerDeploy =>
                "LorbeRo-Webseite synchronisieren, mit Hostinger vergleichen und per SSH hochladen.",
            WerkzeugTool.SucheTest =>
                "Master-Testplan für LocalGantry — Trefferlisten in der Checkliste, Speicherung auf Festplatte.",
            WerkzeugTool.OffeneAngaben =>
                "Pflichtangaben und offene Fragen eintragen — Agenten lesen offene-angaben.json.",
            _ => "Hilfswerkzeuge für Token, Transkripte, Sprache & Webseite.",
        };
    }

    [RelayCommand]
    private void Reload()
    {
        // Columns, projects, status and summary are always refreshed, while skills, archive and
        // logs are rebuilt only when their page is open. A blocked storage shows a hint instead of
        // throwing; any other exception is logged and rethrown.
        try
        {
            _board = BoardStore.LoadBoard();
            _boardStorageHint = null;
            RefreshColumns();
            RefreshProjects();
            if (IsSkillsPage)
                RefreshInstructions();
            if (IsArchivePage)
                RefreshArchive();
            if (IsLogsPage)
                BuildLogs();
            UpdateDispatchStatus();
            UpdateSystemStatus();
            UpdateSummary();
            AppDiagnostics.Log("BOARD", $"Board geladen · Tasks={_board.Tasks.Count}");
        }
        catch (BoardStore.StorageBlockedException ex)
        {
            ShowBoardStorageHint(ex);
        }
        catch (Exception ex)
        {
            AppDiagnostics.LogException("BOARD", ex, "Reload fehlgeschlagen");
            throw;
        }
    }

    [RelayCommand]
    private void RefreshLogs()
    {
        BuildLogs();
    }

    [RelayCommand]
    private void RefreshRagAnalytics()
    {
        BuildRagAnalytics();
    }

    [RelayCommand]
    private void SaveExternalCursorTokens()
    {
        // Dots, commas and spaces are removed as digit separators. Example: "1.234.567" becomes
        // "1234567", which parses to 1234567.
        var normalized = RagExternalTokensInput.Replace(".", "", StringComparison.Ordinal)
            .Replace(",", "", StringComparison.Ordinal)
            .Replace(" ", "", StringComparison.Ordinal)
            .Trim();
        // A negative value such as "-5" parses but is rejected by the check, the same way as text
        // that does not parse.
        if (!long.TryParse(normalized, out var tokens) || tokens < 0)
        {
            MessageBox.Show(
                "Bitte eine ganze Zahl eingeben (Token-Stand aus Cursor → Settings → Usage).",
                "Cursor-Verbrauch",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // The value is saved with a fixed source label, and the analytics are then rebuilt to show
        // it.
        ExternalTokenUsageStore.Save(tokens, "Cursor Settings → Usage (manuell)");
        AppDiagnostics.Log("RAG", $"Externer Cursor-Verbrauch gespeichert: {tokens:N0} T");
        BuildRagAnalytics();
    }

    [RelayCommand]
    private void ImportCursorUsageCsv()
    {
        PickCursorUsageCsv();
    }

    [RelayCommand]
    private void ScanCursorUsageCsvFolders()
    {
        var summary = RagAnalyticsService.BuildSummary();
        // The first RAG event time is passed as the lower bound for imported usage; if nothing
        // changed, a forced rescan may be offered.
        var result = CursorUsageCsvImporter.TryImportDiscovered(summary.FirstRagEventUtc);
        // The forced reload lambda captures the same summary, so a rescan uses the same lower
        // bound as the first attempt.
        ApplyCursorUsageImportResult(
            result,
            summary,
            allowForceReload: true,
            forceReloadImport: () =>
                CursorUsageCsvImporter.TryImportDiscovered(summary.FirstRagEventUtc, forceReload: true));
    }

    [RelayCommand]
    private void PickCursorUsageCsv()
    {
        // The dialog starts in the last import folder if that folder still exists, and otherwise
        // in the user's Downloads folder.
        var settings = ExternalTokenUsageStore.Load();
        var downloads = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Downloads");
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Cursor Usage-CSV wählen (Export aus Cursor → Settings → Usage)",
            Filter = "Cursor Usage CSV (*.csv)|*.csv",
            Multiselect = true,
            InitialDirectory = !string.IsNullOrWhiteSpace(settings.LastImportFolder)
                               && Directory.Exists(settings.LastImportFolder)
                ? settings.LastImportFolder
                : downloads,
        };

        // Cancelling returns before the summary is built or anything is imported.
        if (dialog.ShowDialog() != true)
            return;

        var summary = RagAnalyticsService.BuildSummary();
        // Picked files are imported and merged into the archive, while the forced reload rescans
        // only the archive rather than the picked files again.
        var result = CursorUsageCsvImporter.ImportNewFilesAndMergeArchive(
            dialog.FileNames,
            summary.FirstRagEventUtc);
        ApplyCursorUsageImportResult(
            result,
            summary,
            allowForceReload: true,
            forceReloadImport: () =>
                CursorUsageCsvImporter.TryImportFromArchive(summary.FirstRagEventUtc, forceReload: true));
    }

    /// <summary>
    /// An empty drop is ignored. Otherwise dropped files take the same merge path as picked files,
    /// including the archive-only forced reload.
    /// </summary>
    public void ImportCursorUsageCsvDropped(string[] filePaths)
    {
        if (filePaths.Length == 0)
            return;
        var summary = RagAnalyticsService.BuildSummary();
        var result = CursorUsageCsvImporter.ImportNewFilesAndMergeArchive(filePaths, summary.FirstRagEventUtc);
        ApplyCursorUsageImportResult(
            result,
            summary,
            allowForceReload: true,
            forceReloadImport: () =>
                CursorUsageCsvImporter.TryImportFromArchive(summary.FirstRagEventUtc, forceReload: true));
    }
}
