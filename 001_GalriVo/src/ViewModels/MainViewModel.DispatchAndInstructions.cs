/*
 * Holds the main view model's commands for usage-CSV import feedback, shell-opening of analytics,
 * dispatch, instruction and project folders, instruction file edit/export/import, and sending
 * board tasks to an agent dispatch with a persisted queue. Commands that change the board first
 * call EnsureWritableBoard and catch BoardStore.StorageBlockedException to show a storage hint.
 * After a change they call SaveAndRefresh and then update the dispatch status and queue display. A
 * dispatch resolves a task with ResolveDispatchTask, checks its status and whether a worker
 * already runs it, fills in an empty description, and can attach the compiled chat context. After
 * a cancel, TryProcessDispatchQueue may auto-start the next queued task.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalriVo.Models;
using GalriVo.Services;
using Microsoft.Win32;

namespace GalriVo.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Handles three outcomes of an import. A non-empty Error only shows a warning and returns
    /// without rebuilding analytics. SkippedUnchanged shows the stored state and, when
    /// allowForceReload is true, can offer a forced reimport. Any other result reports token and
    /// event counts and rebuilds analytics. The recursive call passes allowForceReload false, so a
    /// forced import that again reports unchanged can't open a second prompt.
    /// </summary>
    private void ApplyCursorUsageImportResult(CursorUsageCsvImporter.ImportResult result, RagAnalyticsSummary summary, bool allowForceReload, Func<CursorUsageCsvImporter.ImportResult>? forceReloadImport = null)
    {
        if (!string.IsNullOrEmpty(result.Error))
        {
            MessageBox.Show(result.Error, "Cursor-CSV Import", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (result.SkippedUnchanged)
        {
            var doc = ExternalTokenUsageStore.Load();
            var updatedUtc = doc.UpdatedUtc;
            // RoundtripKind keeps a stored UTC marker such as a trailing Z, so ToLocalTime
            // converts correctly. A missing or unparsable timestamp shows the fallback text
            // instead of throwing.
            var updatedDisplay = DateTime.TryParse(updatedUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt)
                ? dt.ToLocalTime().ToString("dd.MM.yyyy HH:mm")
                : "unbekannt";
            // A stored filter start means the stored count was limited to events since that
            // cutoff. Without one, the all-time count is shown.
            var events = !string.IsNullOrWhiteSpace(doc.FilterSinceUtc)
                ? $"{doc.EventCount} Events seit RAG-Start"
                : $"{doc.EventCountAllTime} Events gesamt";
            // When SourceFiles is null, the ?.Length comparison is false, so a null or empty
            // stored list falls back to the files named by the current result.
            var files = doc.SourceFiles?.Length > 0
                ? string.Join(", ", doc.SourceFiles)
                : string.Join(", ", result.SourceFiles);

            // The forced-reload pass arrives here with allowForceReload false. It skips the
            // question and only rebuilds analytics.
            if (allowForceReload)
            {
                var answer = MessageBox.Show(
                    $"CSV bereits aktuell — Stand {updatedDisplay}, {events}.\n\n" +
                    $"Quellen: {files}\n\n" +
                    "Beim Öffnen wurden bekannte Ordner automatisch gescannt.\n" +
                    "Liegt der neue Cursor-Export woanders: „CSV importieren…“ oder Datei hierher ziehen.\n\n" +
                    "Trotzdem neu einlesen?",
                    "Cursor-CSV Import",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                if (answer == MessageBoxResult.Yes)
                {
                    // Without a caller-supplied reload, the default rescans discovered folders
                    // from the first RAG event with forceReload true, which bypasses the
                    // unchanged check that produced this branch.
                    forceReloadImport ??= () => CursorUsageCsvImporter.TryImportDiscovered(summary.FirstRagEventUtc, forceReload: true, extraSearchDir: null);
                    var forced = forceReloadImport();
                    // Passing allowForceReload false makes this recursion at most one level deep.
                    ApplyCursorUsageImportResult(forced, summary, allowForceReload: false);
                    return;
                }
            }

            // A declined reimport still rebuilds analytics, so the view shows the stored data.
            BuildRagAnalytics();
            return;
        }

        var inputFiles = string.Join(", ", result.SourceFiles);
        // A known first RAG event selects the since-cutoff token and event counts. Otherwise the
        // all-time counts are used. The log line below always records the since-cutoff token
        // figure.
        var message = !string.IsNullOrWhiteSpace(summary.FirstRagEventUtc)
            ? $"{result.TokensSinceCutoff:N0} Token seit RAG-Start importiert ({result.EventCountSinceCutoff} Events).\n\nQuellen: {inputFiles}"
            : $"{result.TokensAllTime:N0} Token importiert ({result.EventCount} Events).\n\nQuellen: {inputFiles}";
        AppDiagnostics.Log("RAG", $"Cursor-CSV importiert: {result.TokensSinceCutoff:N0} T · {inputFiles}");
        MessageBox.Show(message, "Cursor-CSV Import", MessageBoxButton.OK, MessageBoxImage.Information);
        BuildRagAnalytics();
    }

    /// <summary>
    /// Silent import variant with no dialogs. forceReload false lets the importer skip unchanged
    /// files, and only an actual import is logged. Any exception is logged and swallowed, so the
    /// caller goes on regardless. It does not rebuild analytics itself.
    /// </summary>
    private void TryAutoImportCursorUsageCsv(string? firstRagEventUtc)
    {
        try
        {
            var result = CursorUsageCsvImporter.TryImportDiscovered(firstRagEventUtc, forceReload: false, extraSearchDir: null);
            if (result.Imported)
            {
                AppDiagnostics.Log("RAG", $"Cursor-CSV auto-import: {result.TokensSinceCutoff:N0} T aus {string.Join(", ", result.SourceFiles)}");
            }
        }
        catch (Exception ex)
        {
            AppDiagnostics.LogException("RAG", ex, "Cursor-CSV auto-import fehlgeschlagen");
        }
    }

    [RelayCommand]
    private void OpenRagAnalyticsFolder()
    {
        var dir = RagAnalyticsService.AnalyticsRoot;
        // CreateDirectory is a no-op when the folder exists. Calling it first lets the shell open
        // the folder even before anything was written there.
        Directory.CreateDirectory(dir);
        // UseShellExecute true hands the folder path to the shell, which opens it in its default
        // file browser.
        Process.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true });
    }

    [RelayCommand]
    private void OpenRagReportHtml()
    {
        var path = RagAnalyticsService.ReportHtmlPath;
        // When the report is missing, this tries to generate it by running a helper PowerShell
        // script from the user profile. If the script does not exist, nothing is run.
        if (!File.Exists(path))
        {
            try
            {
                var helper = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    ".cursor", "global-knowledge", "scripts", "lorbero-rag", "Show-RagTokenReport.ps1");
                if (File.Exists(helper))
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = "powershell.exe",
                        Arguments = $"-NoProfile -ExecutionPolicy Bypass -File \"{helper}\"",
                        UseShellExecute = false,
                    };
                    // Process.Start can return null, hence the null-conditional. WaitForExit
                    // blocks the calling thread for at most 15000 ms. After that the code moves on
                    // whether or not the script finished.
                    Process.Start(psi)?.WaitForExit(15000);
                }
            }
            catch
            {
                // Auto-refresh ist optional
            }
        }

        // Checked again because the script may have written the report. If it is still missing,
        // the command ends without any message.
        if (File.Exists(path))
        {
            Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
        }
    }

    [RelayCommand]
    private void OpenDispatchFolder()
    {
        var folder = AgentDispatchService.DispatchFolder;
        Directory.CreateDirectory(folder);
        Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
    }

    [RelayCommand]
    private void RefreshInstructionsList()
    {
        RefreshInstructions();
        SummaryText = "Skills & Rules neu eingelesen.";
    }

    [RelayCommand]
    private void SaveInstruction()
    {
        if (SelectedInstruction == null)
        {
            MessageBox.Show("Bitte zuerst eine Anweisung auswählen.", "Skills & Rules", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Save reports failure through its return value and the error text. On failure the
        // selection and editor content stay as they were.
        if (!InstructionCatalogService.Save(SelectedInstruction.Instruction, InstructionEditorContent, out var error))
        {
            MessageBox.Show($"Speichern fehlgeschlagen:\n{error}", "Skills & Rules", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        SummaryText = $"„{SelectedInstruction.Title}“ gespeichert.";
        // RefreshInstructions rebuilds the cards, so the card selected before is replaced. The
        // lookup by Id reselects the rebuilt card. The status text above was built from the old
        // card's title before the refresh.
        RefreshInstructions();
        SelectedInstruction = FindInstructionCard(SelectedInstruction.Id);
    }

    [RelayCommand]
    private void ExportInstructions()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Anweisungen exportieren",
            Filter = "JSON-Bundle (*.json)|*.json",
            FileName = $"cursor-instructions-{DateTime.Now:yyyy-MM-dd}.json",
            InitialDirectory = BoardStore.BoardRoot,
        };

        // ShowDialog returns bool?. Only true continues, and false or null both count as cancel.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // Export uses a fresh scan instead of the displayed list, so the file and the reported
            // count reflect what is on disk now.
            var all = InstructionCatalogService.ScanAll();
            InstructionBundleService.Export(dialog.FileName, all);
            SummaryText = $"{all.Count} Anweisung(en) nach {dialog.FileName} exportiert.";
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Export fehlgeschlagen:\n{ex.Message}", "Skills & Rules", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    private void ImportInstructions()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Anweisungen importieren",
            Filter = "JSON-Bundle (*.json)|*.json",
            InitialDirectory = BoardStore.BoardRoot,
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The three buttons map to three modes. Yes imports with overwriteExisting true, No
        // creates only files that don't exist yet, and Cancel returns before the bundle file is
        // even read.
        var overwrite = MessageBox.Show(
            "Bestehende Dateien überschreiben?\n\nJa = alle importieren und überschreiben\nNein = nur neue Dateien anlegen\nAbbrechen = Import abbrechen",
            "Import-Modus",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Question);

        if (overwrite == MessageBoxResult.Cancel)
        {
            return;
        }

        try
        {
            var bundle = InstructionBundleService.Load(dialog.FileName);
            // Per-item problems come back in result.Errors. Exceptions from Load or Import land in
            // the catch below.
            var result = InstructionBundleService.Import(bundle, overwriteExisting: overwrite == MessageBoxResult.Yes);
            // The list is refreshed before the summary is built, so files written before a failure
            // still show up.
            RefreshInstructions();

            var summary = $"{result.Imported} importiert ({result.Created} neu, {result.Overwritten} überschrieben, {result.Skipped} übersprungen).";
            // Errors only add a count to the status line. The full texts follow in a separate
            // dialog, one per line.
            if (result.Errors.Count > 0)
            {
                summary += $"\n{result.Errors.Count} Fehler — siehe Details.";
            }

            SummaryText = summary;
            if (result.Errors.Count > 0)
            {
                MessageBox.Show(string.Join(Environment.NewLine, result.Errors), "Import — Fehler", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Import fehlgeschlagen:\n{ex.Message}", "Skills & Rules", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    private void OpenInstructionFile()
    {
        if (SelectedInstruction == null)
        {
            return;
        }

        var path = SelectedInstruction.Instruction.FilePath;
        // The path comes from the last scan, so the file may have been moved or deleted since
        // then.
        if (!File.Exists(path))
        {
            MessageBox.Show("Datei nicht gefunden.", "Skills & Rules", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
    }

    [RelayCommand]
    private void OpenInstructionFolder()
    {
        if (SelectedInstruction == null)
        {
            return;
        }

        var dir = Path.GetDirectoryName(SelectedInstruction.Instruction.FilePath);
        // GetDirectoryName returns null or empty for a root or empty path. Both cases are handled
        // like a folder that does not exist.
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
        {
            MessageBox.Show("Ordner nicht gefunden.", "Skills & Rules", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        Process.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true });
    }

    [RelayCommand]
    private void DispatchToCursor()
    {
        try
        {
            // A StorageBlockedException raised anywhere in this block, including here, ends the
            // command with the storage hint below.
            EnsureWritableBoard();
            // On the chat page autoSaveChat is true, so unsaved chat input can become a new task
            // at this point.
            var task = ResolveDispatchTask(IsChatPage);
            if (task == null)
            {
                MessageBox.Show(
                    IsChatPage
                        ? "Bitte zuerst eine Frage eingeben oder Aufgabe speichern."
                        : "Bitte zuerst eine Aufgabe auswählen.",
                    "Cursor", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Tasks with status Done or Archived are refused before any worker check.
            if (task.Status == BoardStatuses.Done || task.Status == BoardStatuses.Archived)
            {
                MessageBox.Show("Erledigte Aufgaben können nicht erneut gesendet werden.", "Cursor", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Only a second run of the same task is blocked. Different tasks may run in parallel,
            // as the ActiveCount hint below shows.
            if (DispatchWorkersService.IsTaskActive(task.Id))
            {
                MessageBox.Show(
                    $"„{task.Title}“ läuft bereits in einem Worker.\nBitte warten oder unter Dispatch abbrechen.",
                    "Cursor", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // This must run before BuildPrompt below, so the prompt built for the chat context
            // contains the filled-in description.
            SyncChatTaskDescriptionFromPrompt(task);

            string? compiledContext = null;
            // The override is set only on the chat page and only when current compiled output
            // exists. It then holds the task prompt followed by a heading and the compiled text.
            // In every other case null is passed.
            if (IsChatPage)
            {
                var context = GetCompiledContextForDispatch();
                if (!string.IsNullOrWhiteSpace(context))
                {
                    compiledContext = AgentDispatchService.BuildPrompt(task) + "\n\n## Kompilierter Kontext (Chat/RAG)\n\n" + context;
                }
            }

            // message carries either the failure reason or the success text. Both are logged under
            // DISPATCH with the task id.
            if (!AgentDispatchService.DispatchTask(_board, task, out var message, compiledContextOverride: compiledContext))
            {
                AppDiagnostics.Log("DISPATCH", $"Fehlgeschlagen · {task.Id}: {message}");
                MessageBox.Show(message, "Cursor Dispatch", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                AppDiagnostics.Log("DISPATCH", $"Gesendet · {task.Id}: {message}");
                SummaryText = message;
                if (IsChatPage)
                {
                    // A count above one means at least one other worker is running alongside this
                    // dispatch.
                    var parallelHint = DispatchWorkersService.ActiveCount > 1
                        ? " Parallel-Worker aktiv."
                        : "";
                    PromptCompilerStatus = "An Cursor gesendet — Worker/Agent startet." + parallelHint;
                }
            }

            // Runs after both failure and success, so any board change made by DispatchTask is
            // saved. The task is then reselected by Id, because the refresh replaces the cards.
            SaveAndRefresh();
            SelectedTask = FindCard(task.Id);
            UpdateDispatchStatus();
            UpdateChatPipelineSteps();
            RefreshDispatchQueue();
        }
        catch (BoardStore.StorageBlockedException ex)
        {
            ShowBoardStorageHint(ex);
        }
    }

    /// <summary>
    /// Picks a task in priority order. The selected card comes first, then the active chat task if
    /// it is still on the board. Only when autoSaveChat is true does it save the chat form as a
    /// task. Example: with no selection, an active chat id whose task was deleted, and autoSaveChat
    /// false, the result is null.
    /// </summary>
    private AgentTask? ResolveDispatchTask(bool autoSaveChat = false)
    {
        if (SelectedTask != null)
        {
            return SelectedTask.Task;
        }

        if (!string.IsNullOrWhiteSpace(_activeChatTaskId))
        {
            var active = _board.Tasks.FirstOrDefault(t => t.Id == _activeChatTaskId);
            if (active != null)
            {
                return active;
            }
        }

        if (!autoSaveChat)
        {
            return null;
        }

        // Saving is skipped when the composer, title and description are all blank, so an empty
        // form never creates a task.
        if (string.IsNullOrWhiteSpace(PromptCompilerInput) &&
            string.IsNullOrWhiteSpace(NewTitle) &&
            string.IsNullOrWhiteSpace(NewDescription))
        {
            return null;
        }

        // The lookup below relies on _activeChatTaskId after the save. If the id is still empty,
        // the method returns null.
        SaveChatTaskInternal(null);
        if (!string.IsNullOrWhiteSpace(_activeChatTaskId))
        {
            return _board.Tasks.FirstOrDefault(t => t.Id == _activeChatTaskId);
        }

        return null;
    }

    /// <summary>
    /// Chat-Popup: Beschreibung aus Senden-Feld bzw. letztem Verlaufseintrag nachziehen.
    /// </summary>
    private void SyncChatTaskDescriptionFromPrompt(AgentTask task)
    {
        // The description is never overwritten. Composer text is preferred, and the latest history
        // entry for the task is used only when the composer is empty after trimming.
        if (!IsChatPage || !string.IsNullOrWhiteSpace(task.Description))
        {
            return;
        }

        var composer = PromptCompilerInput.Trim();
        if (composer.Length > 0)
        {
            task.Description = composer;
            return;
        }

        // A missing history entry or user text makes the chain null, which leaves the description
        // unchanged.
        var historyText = PromptCompilerHistoryStore.GetLatestForTask(task.Id)?.UserText?.Trim();
        if (!string.IsNullOrWhiteSpace(historyText))
        {
            task.Description = historyText;
        }
    }

    private string? GetCompiledContextForDispatch()
    {
        // Output counts only when IsCompiledOutputCurrent reports true and the text isn't blank.
        // Otherwise the dispatch gets no extra context.
        if (!IsCompiledOutputCurrent() || string.IsNullOrWhiteSpace(PromptCompilerOutput))
        {
            return null;
        }

        return PromptCompilerOutput.Trim();
    }

    [RelayCommand]
    private void CancelDispatch()
    {
        try
        {
            EnsureWritableBoard();
            // A false return carries an explanatory message that is shown as information. The
            // board is then neither saved nor refreshed.
            if (!AgentDispatchService.CancelDispatch(_board, out var message))
            {
                MessageBox.Show(message, "Dispatch abbrechen", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            AppDiagnostics.Log("DISPATCH", message);
            SummaryText = message;
            SaveAndRefresh();
            UpdateDispatchStatus();
            // After a cancel, the worker slot may be free, so the queue gets a chance to start its
            // next task.
            TryProcessDispatchQueue();
        }
        catch (BoardStore.StorageBlockedException ex)
        {
            ShowBoardStorageHint(ex);
        }
    }

    [RelayCommand]
    private void MoveDispatchQueueItemUp(DispatchQueueItemViewModel? item)
    {
        // The offset -1 moves an item up and +1 moves it down. A null item or a false result from
        // Move leaves the displayed list as it is.
        if (item == null || !DispatchQueueService.Move(item.TaskId, -1))
        {
            return;
        }

        RefreshDispatchQueue();
    }

    [RelayCommand]
    private void MoveDispatchQueueItemDown(DispatchQueueItemViewModel? item)
    {
        if (item == null || !DispatchQueueService.Move(item.TaskId, 1))
        {
            return;
        }

        RefreshDispatchQueue();
    }

    [RelayCommand]
    private void RemoveDispatchQueueItem(DispatchQueueItemViewModel? item)
    {
        if (item == null || !DispatchQueueService.Remove(item.TaskId))
        {
            return;
        }

        RefreshDispatchQueue();
    }

    [RelayCommand]
    private void DispatchQueueItemNow(DispatchQueueItemViewModel? item)
    {
        try
        {
            EnsureWritableBoard();
            if (item == null)
            {
                return;
            }

            // Promote runs before the worker check, and the list is re-read right away. The new
            // order therefore shows even if the dispatch below is refused.
            DispatchQueueService.Promote(item.TaskId);
            RefreshDispatchQueue();

            // A task already running stays in the queue at its promoted position and is not
            // dispatched again.
            if (DispatchWorkersService.IsTaskActive(item.TaskId))
            {
                MessageBox.Show(
                    "Diese Aufgabe läuft bereits in einem Worker.",
                    "Warteschlange",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Unlike the automatic path, this call does not pass requireIdle.
            if (!DispatchQueueService.TryDispatchNext(_board, out var message))
            {
                MessageBox.Show(message, "Warteschlange", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SummaryText = message;
            SaveAndRefresh();
            UpdateDispatchStatus();
            RefreshDispatchQueue();
        }
        catch (BoardStore.StorageBlockedException ex)
        {
            ShowBoardStorageHint(ex);
        }
    }

    [RelayCommand]
    private void OpenDispatchSettings()
    {
        OpenWerkzeugNavItem(EinstellungenNavItems.First(w => w.Section == BoardNavSection.Dispatch));
    }

    /// <summary>
    /// Quiet counterpart to the manual queue start. It returns without any message while a worker
    /// is active or when TryDispatchNext starts nothing. requireIdle true is passed as well. Only a
    /// storage block produces a visible hint.
    /// </summary>
    private void TryProcessDispatchQueue()
    {
        try
        {
            EnsureWritableBoard();
            if (DispatchWorkersService.HasActiveWorkers)
            {
                return;
            }

            if (!DispatchQueueService.TryDispatchNext(_board, out var message, requireIdle: true))
            {
                return;
            }

            AppDiagnostics.Log("DISPATCH-QUEUE", $"Auto-Start: {message}");
            SummaryText = $"Nächste Warteschlange gestartet: {message}";
            SaveAndRefresh();
            UpdateDispatchStatus();
            RefreshDispatchQueue();
        }
        catch (BoardStore.StorageBlockedException ex)
        {
            ShowBoardStorageHint(ex);
        }
    }

    private void RefreshActiveDispatchWorkers()
    {
        // Rebuilt from scratch on each call. A worker whose task is no longer on the board shows
        // its task id as the title.
        ActiveDispatchWorkers.Clear();
        foreach (var worker in DispatchWorkersService.GetActiveWorkers())
        {
            var task = _board.Tasks.FirstOrDefault(t => t.Id == worker.TaskId);
            var elapsed = DateTime.UtcNow - worker.DispatchedUtc;
            // Example: 125 seconds elapsed gives a TotalMinutes of about 2.08 and Seconds of 5, so
            // the text is "2:05 Min.". 45 seconds stays below one minute and shows "45 Sek.".
            var elapsedText = elapsed.TotalMinutes >= 1
                ? $"{(int)elapsed.TotalMinutes}:{elapsed.Seconds:D2} Min."
                : $"{(int)elapsed.TotalSeconds} Sek.";
            ActiveDispatchWorkers.Add(new ActiveDispatchWorkerViewModel
            {
                TaskId = worker.TaskId,
                Title = task?.Title ?? worker.TaskId,
                Status = worker.Status,
                RunningDisplay = $"seit {elapsedText}",
                WorkerDataDir = worker.WorkerDataDir,
            });
        }
    }

    private void RefreshDispatchQueue()
    {
        DispatchQueueItems.Clear();
        var doc = DispatchQueueService.Load();
        var total = doc.Items.Count;
        // Positions are 1-based and every item carries the same Total. Example: three queued
        // entries get positions 1, 2 and 3, each with Total 3. A queued task missing from the
        // board shows its id and a dash for the project.
        for (var i = 0; i < doc.Items.Count; i++)
        {
            var entry = doc.Items[i];
            var task = _board.Tasks.FirstOrDefault(t => t.Id == entry.TaskId);
            DispatchQueueItems.Add(new DispatchQueueItemViewModel
            {
                TaskId = entry.TaskId,
                Title = task?.Title ?? entry.TaskId,
                Project = task?.Project ?? "—",
                Position = i + 1,
                Total = total,
                EnqueuedDisplay = entry.EnqueuedUtc.ToLocalTime().ToString("dd.MM. HH:mm"),
            });
        }

        HasDispatchQueue = total > 0;
        // Zero, one and many get separate texts, so two waiting tasks read "2 Aufgaben warten".
        DispatchQueueSummary = total switch
        {
            0 => "Warteschlange leer",
            1 => "1 Aufgabe wartet",
            _ => $"{total} Aufgaben warten",
        };
    }

    [RelayCommand]
    private void DeleteSelectedTask()
    {
        try
        {
            EnsureWritableBoard();
            if (SelectedTask == null)
            {
                MessageBox.Show("Bitte zuerst eine Aufgabe auswählen.", "Löschen", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var task = SelectedTask.Task;
            var dispatch = AgentDispatchService.LoadDispatch();
            // This prompt appears only when the active dispatch belongs to this task. Cancel
            // aborts the delete. Yes cancels the dispatch first and ignores that call's result. No
            // goes on to delete while the dispatch keeps running.
            if (AgentDispatchService.IsActiveDispatch(dispatch) && dispatch.TaskId == task.Id)
            {
                var cancel = MessageBox.Show(
                    $"'{task.Title}' läuft gerade bei Cursor.\n\nZuerst abbrechen und dann löschen?",
                    "Laufender Dispatch",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question);

                if (cancel == MessageBoxResult.Cancel)
                {
                    return;
                }

                if (cancel == MessageBoxResult.Yes)
                {
                    AgentDispatchService.CancelDispatch(_board, out _);
                }
            }

            // The final confirmation is asked in every case, even after a dispatch was cancelled
            // above.
            if (MessageBox.Show(
                    $"Aufgabe '{task.Title}' endgültig löschen?",
                    "Aufgabe löschen",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            _board.Tasks.Remove(task);
            // Prompt history artifacts for the task are purged together with the board entry.
            PromptCompilerHistoryStore.PurgeTaskArtifacts(task.Id);
            // If the deleted task was the active chat task, its compile state is cleared. This id
            // comparison ignores case.
            if (string.Equals(_activeChatTaskId, task.Id, StringComparison.OrdinalIgnoreCase))
            {
                ClearActiveChatCompileState();
            }

            AppDiagnostics.Log("BOARD", $"Task gelöscht inkl. Verlauf: {task.Id}");
            SelectedTask = null;
            SaveAndRefresh();
            // The local task reference still holds the title after the task was removed from the
            // board.
            SummaryText = $"Aufgabe '{task.Title}' gelöscht.";
        }
        catch (BoardStore.StorageBlockedException ex)
        {
            ShowBoardStorageHint(ex);
        }
    }

    [RelayCommand]
    private void OpenTaskResult()
    {
        if (SelectedTask == null)
        {
            return;
        }

        // An empty or whitespace response shows a hint that the agent must set the result field in
        // board.json.
        var response = TaskResultHelper.GetResponseText(SelectedTask.Task);
        if (string.IsNullOrWhiteSpace(response))
        {
            MessageBox.Show(
                "Noch keine Antwort von Cursor gespeichert.\n\nDer Agent muss bei Abschluss das Feld result in board.json setzen.",
                "Cursor-Antwort",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // The overlay is driven by these three properties. Closing it only clears the visibility
        // flag, and the title and text stay until the next open.
        ResultOverlayTitle = SelectedTask.Title;
        ResultOverlayText = response;
        ShowResultOverlay = true;
    }

    [RelayCommand]
    private void CloseResultOverlay()
    {
        ShowResultOverlay = false;
    }

    [RelayCommand]
    private void RefreshProjectDates()
    {
        try
        {
            EnsureWritableBoard();
            // Saves through BoardStore.SaveBoard directly and then refreshes only the project
            // view, not the full SaveAndRefresh cycle.
            ProjectScanner.RefreshLastEdited(_board.Projects);
            BoardStore.SaveBoard(_board);
            RefreshProjects();
            SummaryText = "Projekt-Daten (zuletzt bearbeitet) aktualisiert.";
        }
        catch (BoardStore.StorageBlockedException ex)
        {
            ShowBoardStorageHint(ex);
        }
    }

    [RelayCommand]
    private void OpenProjectFolder()
    {
        var folder = SelectedProjectCard?.Project.FolderPath;
        // A missing project selection, an empty folder path and a folder that no longer exists all
        // show the same message.
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
        {
            MessageBox.Show("Kein Ordner für dieses Projekt hinterlegt.", "Projekt", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
    }
}
