/*
 * Drives three panels of the main window and the read-only inspection mode used for screenshots.
 * Inspection code loads stored board, history and transcript data, and selects a page by its
 * label. The "Offene Angaben" code loads a document from OffeneAngabenStore into
 * _offeneAngabenDocument and _offeneAngabeItems, counts items by status, and rebuilds filtered
 * groups; saves roll back the edited model if they fail. The search-test commands make sure the
 * local test server is running, call MasterSearchTestService, copy its results into the status and
 * report texts, and point the embedded browser at the checklist or the evaluation.
 * IsSucheTestRunning keeps the long-running test commands from overlapping.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalriVo.Models;
using GalriVo.Services;

namespace GalriVo.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Fills the view-model collections from stored data. _board falls back to a new BoardDocument
    /// when the read-only load returns null, and it is assigned before the refresh and summary
    /// calls run.
    /// </summary>
    private void LoadInspectionData()
    {
        _board = BoardStore.LoadBoardReadOnly() ?? new BoardDocument();
        RefreshColumns();
        RefreshProjects();
        RefreshArchive();
        BuildLogs();
        UpdateSummary();
        foreach (var entry in PromptCompilerHistoryStore.LoadEntries())
            PromptCompilerHistory.Add(new PromptCompilerHistoryItemViewModel(entry));
        // The transcript index is read only if its file exists. Property names match
        // case-insensitively, a null document or null Entries adds nothing, and entries are added
        // newest first by CreatedUtc. Read or parse errors are not caught here, so they reach the
        // caller.
        if (File.Exists(YouTubeTranscriptArchiveService.IndexPath))
        {
            var doc = JsonSerializer.Deserialize<YouTubeTranscriptArchiveDocument>(
                File.ReadAllText(YouTubeTranscriptArchiveService.IndexPath),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            foreach (var entry in (doc?.Entries ?? []).OrderByDescending(e => e.CreatedUtc))
                YouTubeTranscriptArchive.Add(new YouTubeTranscriptArchiveItemViewModel(entry));
        }
    }

    /// <summary>Page by navigation label (screenshots / inspection).</summary>
    public void SelectInspectionPage(string label)
    {
        // Page switching by label is allowed only in inspection mode; otherwise it throws before
        // any selection changes.
        if (!InspectionMode.Enabled)
            throw new InvalidOperationException("Aufnahme erfordert den lesenden Modus.");

        // Labels are resolved in a fixed order: main navigation items first, then tool and
        // settings items, both compared case-insensitively, then the exact string
        // "Remote-Zugriff", which is case-sensitive. For example, "remote-zugriff" matches only if
        // some nav item has that label; otherwise it ends in the ArgumentException.
        var main = NavItemViewModel.All.FirstOrDefault(n => n.Label.Equals(label, StringComparison.OrdinalIgnoreCase));
        if (main != null)
        {
            SelectedNavItem = main;
            UpdatePageChrome(main.Section);
            return;
        }

        var werkzeug = ToolNavItems.Concat(EinstellungenNavItems)
            .FirstOrDefault(n => n.Label.Equals(label, StringComparison.OrdinalIgnoreCase));
        if (werkzeug != null)
        {
            // The main selection is cleared so that only the tool or settings item is active.
            // IsEinstellungenNavActive is the negation of the Tools check, so any group other than
            // Tools counts as settings.
            SelectedNavItem = null;
            _activeWerkzeugNavItem = werkzeug;
            IsToolsNavActive = werkzeug.Group == WerkzeugNavGroup.Tools;
            IsEinstellungenNavActive = !IsToolsNavActive;
            if (werkzeug.Tool is { } tool)
                SelectedWerkzeug = tool;
            UpdateWerkzeugNavSelection();
            // An item without its own Section falls back to the RagAnalytics section.
            UpdatePageChrome(werkzeug.Section ?? BoardNavSection.RagAnalytics);
            // The usage load is started but not awaited, so this method returns before it
            // finishes.
            if (werkzeug.Tool == WerkzeugTool.TokenRag)
                _ = LoadAgentUsageAsync();
            return;
        }

        if (label == "Remote-Zugriff")
        {
            IsRemotePanelExpanded = true;
            return;
        }

        throw new ArgumentException($"Unbekannte Ansicht: {label}");
    }

    /// <summary>Waits until the UI has refreshed data (inspection screenshots).</summary>
    public Task WaitForInspectionAsync() => Delegations.CurrentRefresh;

    public MailViewModel Mail { get; }

    /// <summary>
    /// Reloading clears and rebuilds every item view model from the store, so edits that were not
    /// saved are discarded.
    /// </summary>
    private void RefreshOffeneAngabenPanel() => LoadOffeneAngaben();

    [RelayCommand]
    private void ReloadOffeneAngaben() => LoadOffeneAngaben();

    [RelayCommand]
    private void OpenOffeneAngabenFolder()
    {
        // The board root is created first if it is missing, so the shell is always given an
        // existing folder to open.
        var folder = BoardStore.BoardRoot;
        Directory.CreateDirectory(folder);
        Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
    }

    [RelayCommand]
    private void SetOffeneAngabenFilter(string mode)
    {
        // Maps the command parameter to a mode with case-sensitive matching. Null or any other
        // text selects Alle; for example, "Offen" with a capital O gives Alle, not Offen.
        OffeneAngabenFilter = mode switch
        {
            "offen" => OffeneAngabenFilterMode.Offen,
            "eingetragen" => OffeneAngabenFilterMode.Eingetragen,
            "uebernommen" => OffeneAngabenFilterMode.Uebernommen,
            _ => OffeneAngabenFilterMode.Alle,
        };
    }

    [RelayCommand]
    private void SaveOffeneAngabe(OffeneAngabeItemViewModel? item) =>
        PersistOffeneAngabe(item, markNichtNoetig: false);

    [RelayCommand]
    private void MarkOffeneAngabeNichtNoetig(OffeneAngabeItemViewModel? item) =>
        PersistOffeneAngabe(item, markNichtNoetig: true);

    private void PersistOffeneAngabe(OffeneAngabeItemViewModel? item, bool markNichtNoetig)
    {
        // Does nothing when there is no item or no loaded document. LoadOffeneAngaben leaves the
        // document null after any failed load.
        if (item == null || _offeneAngabenDocument == null) return;

        var model = item.Model;
        // Snapshots the four fields that the apply methods can change. If applying or saving
        // throws, the model is restored from this tuple and the item is told to refresh its status
        // display.
        var backup = (model.Wert, model.Notiz, model.Status, model.EingetragenAm);
        try
        {
            if (markNichtNoetig)
                item.ApplyNichtNoetigToModel();
            else
                item.ApplySaveToModel();
            // The whole document is written, not just this entry. Counts and groups are recomputed
            // afterwards because the entry's status may have moved it between counters or filter
            // results.
            OffeneAngabenStore.Save(_offeneAngabenDocument);
            UpdateOffeneAngabenCounts();
            RebuildOffeneAngabenGruppen();
            OffeneAngabenStatus = markNichtNoetig
                ? "Als „nicht nötig“ markiert."
                : $"Gespeichert · {OffeneAngabenStore.FilePath}";
        }
        catch (Exception ex)
        {
            model.Wert = backup.Wert;
            model.Notiz = backup.Notiz;
            model.Status = backup.Status;
            model.EingetragenAm = backup.EingetragenAm;
            item.NotifyStatusChanged();
            OffeneAngabenStatus = $"Speichern fehlgeschlagen: {ex.Message}";
        }
    }

    private void LoadOffeneAngaben()
    {
        // The previous document and items are dropped before loading, so a failed load leaves an
        // empty list and a null document, and any later save becomes a no-op.
        _offeneAngabenDocument = null;
        _offeneAngabeItems.Clear();
        try
        {
            _offeneAngabenDocument = OffeneAngabenStore.Load();
            foreach (var angabe in _offeneAngabenDocument.Angaben)
                _offeneAngabeItems.Add(new OffeneAngabeItemViewModel(angabe));
            OffeneAngabenStatus = $"{_offeneAngabenDocument.Angaben.Count} Einträge · {OffeneAngabenStore.FilePath}";
        }
        catch (FileNotFoundException)
        {
            // A missing file or folder counts as an empty list, and nothing is created on disk.
            // Every other error reports its message; in all cases the counts and groups below are
            // rebuilt, so the panel shows zeros.
            OffeneAngabenStatus = "Keine Datei — leere Liste. Es wird keine Datei angelegt.";
        }
        catch (DirectoryNotFoundException)
        {
            OffeneAngabenStatus = "Keine Datei — leere Liste. Es wird keine Datei angelegt.";
        }
        catch (Exception ex)
        {
            OffeneAngabenStatus = $"Laden fehlgeschlagen; Datei bleibt unverändert: {ex.Message}";
        }

        UpdateOffeneAngabenCounts();
        RebuildOffeneAngabenGruppen();
    }

    private void UpdateOffeneAngabenCounts()
    {
        // Each counter uses an ordinal, case-sensitive comparison against its status constant. An
        // item whose status matches none of the four constants is not counted anywhere.
        OffeneAngabenCountOffen = _offeneAngabeItems.Count(i =>
            string.Equals(i.Status, OffeneAngabeStatus.Offen, StringComparison.Ordinal));
        OffeneAngabenCountEingetragen = _offeneAngabeItems.Count(i =>
            string.Equals(i.Status, OffeneAngabeStatus.Eingetragen, StringComparison.Ordinal));
        OffeneAngabenCountUebernommen = _offeneAngabeItems.Count(i =>
            string.Equals(i.Status, OffeneAngabeStatus.Uebernommen, StringComparison.Ordinal));
        OffeneAngabenCountNichtNoetig = _offeneAngabeItems.Count(i =>
            string.Equals(i.Status, OffeneAngabeStatus.NichtNoetig, StringComparison.Ordinal));
    }

    private void RebuildOffeneAngabenGruppen()
    {
        OffeneAngabenGruppen.Clear();
        // Items are filtered first, then grouped. A blank or whitespace-only Gruppe becomes
        // "Sonstiges" and other names are trimmed. Grouping and ordering ignore case under the
        // current culture, so " Steuer" and "steuer" form one group, named after whichever variant
        // appears first in the list.
        var gefiltert = _offeneAngabeItems.Where(PassesOffeneAngabenFilter).ToList();
        foreach (var group in gefiltert
                     .GroupBy(i => string.IsNullOrWhiteSpace(i.Gruppe) ? "Sonstiges" : i.Gruppe.Trim(),
                         StringComparer.CurrentCultureIgnoreCase)
                     .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase))
        {
            // Within a group, items are ordered by the priority sort key, then by question text
            // ignoring case.
            var items = group
                .OrderBy(i => OffeneAngabeItemViewModel.PrioritaetSortKey(i.Prioritaet))
                .ThenBy(i => i.Frage, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            OffeneAngabenGruppen.Add(new OffeneAngabenGruppeViewModel
            {
                Gruppe = group.Key,
                Items = items,
            });
        }
    }

    /// <summary>
    /// Alle, and any mode not listed, lets every item through. No mode matches the NichtNoetig
    /// status, so those items show only under Alle.
    /// </summary>
    private bool PassesOffeneAngabenFilter(OffeneAngabeItemViewModel item) =>
        OffeneAngabenFilter switch
        {
            OffeneAngabenFilterMode.Offen => string.Equals(item.Status, OffeneAngabeStatus.Offen, StringComparison.Ordinal),
            OffeneAngabenFilterMode.Eingetragen => string.Equals(item.Status, OffeneAngabeStatus.Eingetragen, StringComparison.Ordinal),
            OffeneAngabenFilterMode.Uebernommen => string.Equals(item.Status, OffeneAngabeStatus.Uebernommen, StringComparison.Ordinal),
            _ => true,
        };

    /// <summary>
    /// These flags are computed, not stored, so the view learns about changes only when
    /// NotifyOffeneAngabenFilterUi raises them.
    /// </summary>
    public bool IsOffeneAngabenFilterAlle => OffeneAngabenFilter == OffeneAngabenFilterMode.Alle;

    public bool IsOffeneAngabenFilterOffen => OffeneAngabenFilter == OffeneAngabenFilterMode.Offen;

    public bool IsOffeneAngabenFilterEingetragen => OffeneAngabenFilter == OffeneAngabenFilterMode.Eingetragen;

    public bool IsOffeneAngabenFilterUebernommen => OffeneAngabenFilter == OffeneAngabenFilterMode.Uebernommen;

    private void NotifyOffeneAngabenFilterUi()
    {
        OnPropertyChanged(nameof(IsOffeneAngabenFilterAlle));
        OnPropertyChanged(nameof(IsOffeneAngabenFilterOffen));
        OnPropertyChanged(nameof(IsOffeneAngabenFilterEingetragen));
        OnPropertyChanged(nameof(IsOffeneAngabenFilterUebernommen));
    }

    [RelayCommand(CanExecute = nameof(CanRunSucheTest))]
    private async Task RunSucheTestFullPipelineAsync()
    {
        // Besides the CanExecute check, the flag is tested here as well, which also covers direct
        // calls. It is set before the first await and cleared in finally, even when an exception
        // occurs.
        if (IsSucheTestRunning)
            return;

        IsSucheTestRunning = true;
        SucheTestStatus = "Pipeline laeuft: alle Suchen -> Auswertung -> Report (kann mehrere Minuten dauern) …";

        try
        {
            // Continuations resume on the captured context, where the bound properties are
            // updated. The evaluation runs even when the pipeline reports failure. On failure the
            // status set by ApplyEvaluation is overwritten, and a non-blank message replaces the
            // report text.
            await MasterSearchTestHostService.EnsureServerRunningAsync().ConfigureAwait(true);
            var (ok, message) = await MasterSearchTestService.RunFullPipelineAsync().ConfigureAwait(true);
            ApplyEvaluation(MasterSearchTestService.EvaluateAndReport());
            if (ok)
                ShowSucheTestAuswertung();
            else
                SucheTestStatus = "Pipeline mit Fehlern — Details unten.";
            if (!string.IsNullOrWhiteSpace(message))
                SucheTestReport = message;
        }
        catch (Exception ex)
        {
            SucheTestStatus = "Pipeline fehlgeschlagen.";
            SucheTestReport = ex.Message;
        }
        finally
        {
            IsSucheTestRunning = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanRunSucheTest))]
    private async Task RunSucheTestAutoFillAsync()
    {
        if (IsSucheTestRunning)
            return;

        IsSucheTestRunning = true;
        SucheTestStatus = "Auto-Fill laeuft — Suchen ueber Agent-API …";

        try
        {
            // On success the evaluation is applied and the checklist is reloaded; on failure only
            // the stored summary is shown. The status assignment after this branch replaces
            // whatever status either path set.
            var (ok, message) = await MasterSearchTestService.RunAutoFillAsync().ConfigureAwait(true);
            if (ok)
            {
                ApplyEvaluation(MasterSearchTestService.EvaluateAndReport());
                await ShowSucheTestChecklistAsync().ConfigureAwait(true);
            }
            else
                ApplySucheTestSummary(MasterSearchTestService.LoadSummary());

            SucheTestStatus = ok ? "Auto-Fill + Auswertung fertig." : "Auto-Fill mit Fehlern.";
            if (!string.IsNullOrWhiteSpace(message))
                SucheTestReport = message;
        }
        catch (Exception ex)
        {
            SucheTestStatus = "Auto-Fill fehlgeschlagen.";
            SucheTestReport = ex.Message;
        }
        finally
        {
            IsSucheTestRunning = false;
        }
    }

    private bool CanRunSucheTest() => !IsSucheTestRunning;

    [RelayCommand(CanExecute = nameof(CanRunSucheTest))]
    private async Task ResetSucheTestAsync()
    {
        if (IsSucheTestRunning)
            return;

        // The dialog defaults to No, and any answer other than Yes returns before the running flag
        // is touched.
        if (MessageBox.Show(
                "Alle Notizen, Trefferlisten und Bewertungen loeschen?\n\nDer aktuelle Stand wird unter suche-test-runs\\ archiviert.",
                "Suche-Test zuruecksetzen",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        IsSucheTestRunning = true;
        SucheTestStatus = "Zuruecksetzen …";

        try
        {
            await MasterSearchTestHostService.EnsureServerRunningAsync().ConfigureAwait(true);
            var (ok, message) = await MasterSearchTestService.RunResetAsync().ConfigureAwait(true);
            ApplySucheTestSummary(MasterSearchTestService.LoadSummary());
            // This zero line is the report unless the service returns a non-blank message. The
            // checklist is reloaded even when the reset failed.
            SucheTestReport = "0 ok · 0 warn · 0 bad · bereit fuer manuellen Test";
            SucheTestStatus = ok
                ? "Zurueckgesetzt — Checkliste neu laden und Treffer eintragen."
                : "Reset fehlgeschlagen.";
            if (!string.IsNullOrWhiteSpace(message))
                SucheTestReport = message;
            await ShowSucheTestChecklistAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            SucheTestStatus = "Reset fehlgeschlagen.";
            SucheTestReport = ex.Message;
        }
        finally
        {
            IsSucheTestRunning = false;
        }
    }

    [RelayCommand]
    private async Task RefreshSucheTestAsync() => await RefreshSucheTestPanelAsync().ConfigureAwait(true);

    private async Task RefreshSucheTestPanelAsync()
    {
        // Path and URL are set before the try, so they are shown even if the server or the
        // evaluation fails. The view that was last visible, evaluation or checklist, is shown
        // again.
        SucheTestDataPath = MasterSearchTestService.DataFilePath;
        SucheTestUrl = MasterSearchTestService.TestHtmlUrl;
        try
        {
            await MasterSearchTestHostService.EnsureServerRunningAsync().ConfigureAwait(true);
            ApplyEvaluation(MasterSearchTestService.EvaluateAndReport());
            if (SucheTestShowingAuswertung)
                ShowSucheTestAuswertung();
            else
                await ShowSucheTestChecklistAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            SucheTestStatus = $"Server/ Auswertung: {ex.Message}";
        }
    }

    /// <summary>
    /// Synchronous callers get a fire-and-forget wrapper. The async method catches its own
    /// exceptions and reports them in SucheTestStatus.
    /// </summary>
    private void RefreshSucheTestPanel() => _ = RefreshSucheTestPanelAsync();

    [RelayCommand]
    private async Task EvaluateSucheTestAsync()
    {
        try
        {
            await MasterSearchTestHostService.EnsureServerRunningAsync().ConfigureAwait(true);
            ApplyEvaluation(MasterSearchTestService.EvaluateAndReport());
            ShowSucheTestAuswertung();
        }
        catch (Exception ex)
        {
            SucheTestStatus = $"Auswertung fehlgeschlagen: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task ShowSucheTestChecklistAsync()
    {
        try
        {
            await MasterSearchTestHostService.EnsureServerRunningAsync().ConfigureAwait(true);
            SucheTestShowingAuswertung = false;
            // The revision is incremented on every call, so the service builds a new URL value
            // each time and SucheTestBrowseUrl changes even when the same page is shown again.
            SucheTestWebRevision++;
            SucheTestBrowseUrl = MasterSearchTestService.TestHtmlUrlWithRevision(SucheTestWebRevision);
        }
        catch (Exception ex)
        {
            SucheTestStatus = $"Checkliste: {ex.Message}";
        }
    }

    private void ShowSucheTestChecklist() => _ = ShowSucheTestChecklistAsync();

    [RelayCommand]
    private void ShowSucheTestAuswertung()
    {
        // Unlike the checklist path, this switch does not ensure the server is running and stays
        // synchronous.
        SucheTestShowingAuswertung = true;
        SucheTestWebRevision++;
        SucheTestBrowseUrl = MasterSearchTestService.AuswertungHtmlUrlWithRevision(SucheTestWebRevision);
    }

    [RelayCommand]
    private void OpenSucheTest()
    {
        MasterSearchTestService.OpenChecklistInBrowser();
    }

    [RelayCommand]
    private void OpenSucheTestAuswertungHtml()
    {
        try
        {
            // The report is regenerated before the HTML file is opened. A failure in either step
            // appears in the status line.
            MasterSearchTestService.EvaluateAndReport();
            Process.Start(new ProcessStartInfo
            {
                FileName = MasterSearchTestService.ReportHtmlPath,
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            SucheTestStatus = ex.Message;
        }
    }

    [RelayCommand]
    private void SetupSucheTestData()
    {
        MasterSearchTestService.SetupTestDocuments();
        SucheTestStatus = "Test-PDFs werden angelegt — danach Ordner in LorbeRo scannen.";
    }

    [RelayCommand]
    private void OpenSucheTestDataFolder()
    {
        Directory.CreateDirectory(BoardStore.BoardRoot);
        Process.Start(new ProcessStartInfo
        {
            FileName = BoardStore.BoardRoot,
            UseShellExecute = true,
        });
    }

    [RelayCommand]
    private void OpenSucheTestDataFile()
    {
        var path = MasterSearchTestService.DataFilePath;
        // When the data file is missing, only the status changes and nothing is opened.
        if (!File.Exists(path))
        {
            SucheTestStatus = "Datendatei fehlt — zuerst in der Checkliste speichern.";
            return;
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = path,
            UseShellExecute = true,
        });
    }

    private void ApplyEvaluation(MasterSearchTestEvaluationResult eval)
    {
        // The evaluation and stored-summary status lines are joined with " · ". The report reads,
        // for example, "3 ok · 1 warn · 0 bad · 4 Karten" for OkCount 3, WarnCount 1, BadCount 0
        // and TotalEvaluated 4.
        var summary = MasterSearchTestService.LoadSummary();
        SucheTestDataPath = summary.DataPath;
        SucheTestStatus = eval.StatusLine + " · " + summary.StatusLine;
        SucheTestReport = $"{eval.OkCount} ok · {eval.WarnCount} warn · {eval.BadCount} bad · {eval.TotalEvaluated} Karten";
    }

    private void ApplySucheTestSummary(MasterSearchTestSummary summary)
    {
        SucheTestDataPath = summary.DataPath;
        SucheTestStatus = summary.StatusLine;
        SucheTestReport = summary.ReportText;
    }
    /// <summary>
    /// Derived from SelectedTaskDiagram; its change is raised by hand in UpdateTaskDiagram.
    /// </summary>
    public bool HasTaskDiagram => SelectedTaskDiagram.Count > 0;

    private void UpdateTaskDiagram(AgentTask task)
    {
        SelectedTaskDiagram = TaskDiagramService.Build(task);
        var current = SelectedTaskDiagram.FirstOrDefault(step => step.Status is "running" or "user" or "blocked")
            ?? SelectedTaskDiagram.FirstOrDefault(step => step.Status != "done");
        TaskDiagramCurrent = current == null ? "Alle Schritte erledigt." : $"{current.Title} · {current.StatusLabel}";
        var next = current == null ? null : SelectedTaskDiagram.SkipWhile(step => step != current).Skip(1).FirstOrDefault(step => step.Status != "done");
        TaskDiagramNext = next?.Title ?? "Kein weiterer Schritt offen.";
        // All four notifications are raised after every value is assigned, so bindings see a
        // consistent set of values.
        OnPropertyChanged(nameof(SelectedTaskDiagram));
        OnPropertyChanged(nameof(HasTaskDiagram));
        OnPropertyChanged(nameof(TaskDiagramCurrent));
        OnPropertyChanged(nameof(TaskDiagramNext));
    }
}
