/*
 * Adds, moves and archives board tasks and shows the state of Cursor agent dispatches. Each change
 * edits the in-memory `_board`, then `SaveAndRefresh` writes it through `BoardStore` and rebuilds
 * the four column collections, restoring the selection by task id. Every changing path first calls
 * `EnsureWritableBoard`, which can reload the board and throw `StorageBlockedException`; the
 * commands catch it and show its message through `ShowBoardStorageHint`. `UpdateDispatchStatus`
 * reconciles workers, reads the dispatch record and worker registry, and composes the status
 * texts. It runs a two-second `DispatcherTimer` while anything is active and stops it when idle,
 * trying the dispatch queue once whenever activity ends.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Web.WebView2.Core;
using GalriVo.Models;
using GalriVo.Services;
using GalriVo.Views;

namespace GalriVo.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [RelayCommand]
    private void AddTask()
    {
        // The whole body sits in the try, so a blocked store in either the write guard or the save
        // ends in a visible hint rather than an unhandled exception.
        try
        {
            // The guard runs before the input is read; if it has to reload the board it throws,
            // and no task is created against the stale board.
            EnsureWritableBoard();
            var title = NewTitle.Trim();
            // Trim makes a whitespace-only title empty, so "   " also ends here with the prompt
            // and nothing is saved.
            if (title.Length == 0)
            {
                MessageBox.Show("Bitte einen Titel eingeben.", "Neue Aufgabe", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // One timestamp serves the id and both UTC fields, so they agree. The id holds the UTC
            // date plus the slug, with -2, -3 … added when a same-titled task of that day has it.
            var now = DateTime.UtcNow;
            // Priority is clamped into 1..9, so 0 becomes 1 and 12 becomes 9. The log line uses
            // local time while CreatedUtc and UpdatedUtc hold UTC.
            var task = new AgentTask
            {
                Id = BoardStore.FreeTaskId(_board, $"{now:yyyy-MM-dd}-{Slugify(title)}"),
                Project = SelectedProject,
                Title = title,
                Description = NewDescription.Trim(),
                DoneWhen = NewDoneWhen.Trim(),
                Status = BoardStatuses.Inbox,
                Priority = Math.Clamp(NewPriority, 1, 9),
                CreatedUtc = now,
                UpdatedUtc = now,
                Log = [$"{DateTime.Now:yyyy-MM-dd HH:mm} In Board-App angelegt"]
            };

            // The task is added with Inbox status before saving, so the refresh places its card in
            // the Inbox column.
            _board.Tasks.Add(task);
            AppDiagnostics.Log("BOARD", "Neue Task angelegt: " + task.Id);
            SaveAndRefresh();

            // RefreshColumns built new card objects, so the card is looked up again by id. The
            // form then stays in edit mode on the task just created.
            IsBoardTaskFormEditMode = true;
            _activeChatTaskId = task.Id;
            SelectedTask = FindCard(task.Id);

            // Auto-dispatch runs only after the task is saved and selected.
            if (AutoDispatchToCursor)
            {
                DispatchToCursor();
            }
        }
        catch (BoardStore.StorageBlockedException ex)
        {
            ShowBoardStorageHint(ex);
        }
    }

    /// <summary>
    /// Each move command only passes its status constant to MoveSelected, which holds the guard,
    /// logging and save.
    /// </summary>
    [RelayCommand]
    private void MoveToInbox() => MoveSelected(BoardStatuses.Inbox);

    [RelayCommand]
    private void MoveToReady() => MoveSelected(BoardStatuses.Ready);

    [RelayCommand]
    private void MoveToInProgress() => MoveSelected(BoardStatuses.InProgress);

    [RelayCommand]
    private void MoveToDone() => MoveSelected(BoardStatuses.Done);

    [RelayCommand]
    private void CopyCursorPrompt()
    {
        // Copying needs no writable board, because it only reads the selected task.
        if (SelectedTask is null)
        {
            MessageBox.Show("Bitte zuerst eine Aufgabe auswählen.", "Cursor-Prompt", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The prompt is built from the underlying model task, not from the card view model.
        var prompt = BoardStore.BuildCursorPrompt(SelectedTask.Task);
        ClipboardHelper.TrySetText(prompt);
        SummaryText = $"Cursor-Prompt für „{SelectedTask.Title}“ in Zwischenablage kopiert.";
    }

    [RelayCommand]
    private void ArchiveOld()
    {
        // The count is declared outside the try so the summary can be set after it. A blocked
        // store returns early, so the hint text already in SummaryText is not overwritten.
        int archived;
        try
        {
            EnsureWritableBoard();
            archived = BoardStore.ArchiveOldDoneTasks();
            // Reload follows the archive step inside the same try, so a blocked store stops both.
            Reload();
        }
        catch (BoardStore.StorageBlockedException ex)
        {
            ShowBoardStorageHint(ex);
            return;
        }

        // Zero gets its own message; any other count is inserted, e.g. 3 gives "3 Task(s) ins
        // Archiv verschoben.".
        SummaryText = archived == 0
            ? "Keine erledigten Tasks älter als 14 Tage zum Archivieren."
            : $"{archived} Task(s) ins Archiv verschoben.";
    }

    [RelayCommand]
    private void OpenBoardFolder()
    {
        AppDiagnostics.Log("UI", "Board-Ordner geöffnet");
        // With UseShellExecute set, the shell opens the folder path in its default handler;
        // without it, starting a directory path as a process would fail.
        Process.Start(new ProcessStartInfo
        {
            FileName = BoardStore.BoardRoot,
            UseShellExecute = true
        });
    }

    [RelayCommand]
    private void OpenDiagnostics()
    {
        AppDiagnostics.Log("UI", "Diagnose-Fenster geöffnet");
        // CreateDiagnosticsContext is passed as a method rather than a result, so the window can
        // take a fresh snapshot each time it calls it. Owner ties the window to the main window.
        var window = new DiagnosticsWindow(CreateDiagnosticsContext, AppDiagnostics.BuildReport, false, OpenActivityLog)
        {
            Owner = Application.Current.MainWindow
        };
        window.Show();
    }

    /// <summary>
    /// Builds a snapshot of the current view. The counts come from the column collections, so they
    /// reflect the last refresh rather than the stored file.
    /// </summary>
    private DiagnosticsContext CreateDiagnosticsContext() => new()
    {
        CurrentPage = PageTitle,
        SelectedTaskSummary = SelectedTask is null
            ? null
            : $"{SelectedTask.Id} · {SelectedTask.Title} ({SelectedTask.Task.Status})",
        SummaryText = SummaryText,
        DispatchStatus = DispatchStatusText,
        InboxCount = InboxTasks.Count,
        ReadyCount = ReadyTasks.Count,
        InProgressCount = InProgressTasks.Count,
        DoneCount = DoneTasks.Count,
        ArchivedCount = ArchivedTasks.Count,
    };

    /// <summary>
    /// Returns without change when nothing is selected, but only after the write guard has run.
    /// </summary>
    private void MoveSelected(string status)
    {
        try
        {
            EnsureWritableBoard();
            if (SelectedTask is null) return;
            var task = SelectedTask.Task;

            // Other tasks are matched by reference, so the task being moved is never demoted
            // itself. Example: A is in progress and B is moved to in progress; A goes back to
            // Ready with a log line, then B becomes InProgress.
            if (status == BoardStatuses.InProgress)
            {
                // nur eine Task gleichzeitig in_progress — andere zurück auf ready
                foreach (var other in _board.Tasks.Where(t => t.Status == BoardStatuses.InProgress && t != task))
                {
                    other.Status = BoardStatuses.Ready;
                    other.Log.Add($"{DateTime.Now:yyyy-MM-dd HH:mm} Zurück auf ready (andere Task gestartet)");
                    other.UpdatedUtc = DateTime.UtcNow;
                }
            }

            // The demotions and this change are written together by the single SaveAndRefresh
            // below.
            task.Status = status;
            task.UpdatedUtc = DateTime.UtcNow;
            task.Log.Add($"{DateTime.Now:yyyy-MM-dd HH:mm} Status → {BoardStatuses.DisplayName(status)}");
            AppDiagnostics.Log("BOARD", "Task " + task.Id + " → " + status);
            SaveAndRefresh();
            // The refresh replaced every card, so the moved task's card is found again by id in
            // its new column.
            SelectedTask = FindCard(task.Id);
        }
        catch (BoardStore.StorageBlockedException ex)
        {
            ShowBoardStorageHint(ex);
        }
    }

    /// <summary>Schutz gegen Board-Verlust durch veraltetes Fensterbild.</summary>
    private void EnsureWritableBoard()
    {
        // On success the stored hint is cleared. A block that asks for reload replaces the
        // in-memory board with the stored one and rebuilds columns, projects and summary. A block
        // without that flag passes through unchanged.
        try
        {
            BoardStore.EnsureBoardWritable(_board);
            _boardStorageHint = null;
        }
        catch (BoardStore.StorageBlockedException ex) when (ex.RequiresReload)
        {
            _board = BoardStore.LoadBoard();
            _boardStorageHint = null;
            RefreshColumns();
            RefreshProjects();
            UpdateSummary();
            // The rethrow has requiresReload false, so the caller's catch shows the message and
            // aborts its action. The user must repeat it against the freshly loaded board.
            throw new BoardStore.StorageBlockedException(
                "Board wurde nach der Speichersperre neu geladen. Bitte die Aktion erneut ausführen.",
                requiresReload: false);
        }
    }

    /// <summary>
    /// The message is kept in _boardStorageHint and SummaryText; the page subtitle changes only
    /// while the Board page is shown.
    /// </summary>
    private void ShowBoardStorageHint(BoardStore.StorageBlockedException ex)
    {
        _boardStorageHint = ex.Message;
        SummaryText = ex.Message;
        if (IsBoardPage)
        {
            PageSubtitle = SummaryText;
        }

        AppDiagnostics.LogException("BOARD", ex, "Board unverändert angezeigt; Speichern gesperrt");
    }

    /// <summary>
    /// Saving comes first; if SaveBoard throws, the columns and summary are not refreshed.
    /// </summary>
    private void SaveAndRefresh()
    {
        BoardStore.SaveBoard(_board);
        AppDiagnostics.Log("BOARD", "board.json gespeichert");
        RefreshColumns();
        UpdateSummary();
    }

    /// <summary>
    /// FillColumn clears the collections and creates new cards, so the selected id is saved first.
    /// The selection is restored by id, or becomes null when the task is in none of the four
    /// columns.
    /// </summary>
    private void RefreshColumns()
    {
        var selectedId = SelectedTask?.Id;
        FillColumn(InboxTasks, BoardStatuses.Inbox);
        FillColumn(ReadyTasks, BoardStatuses.Ready);
        FillColumn(InProgressTasks, BoardStatuses.InProgress);
        FillColumn(DoneTasks, BoardStatuses.Done);
        RefreshBoardRunCards();
        SelectedTask = selectedId is null ? null : FindCard(selectedId);
    }

    /// <summary>
    /// Cards are ordered by priority ascending, then by creation time oldest first. Priorities 2
    /// and 1 put the priority-1 task on top; two priority-3 tasks keep creation order.
    /// </summary>
    private void FillColumn(ObservableCollection<TaskCardViewModel> column, string status)
    {
        column.Clear();
        foreach (var task in _board.Tasks
                     .Where(t => t.Status == status)
                     .OrderBy(t => t.Priority)
                     .ThenBy(t => t.CreatedUtc))
        {
            column.Add(new TaskCardViewModel(task));
        }
    }

    /// <summary>
    /// Searches Inbox, Ready, InProgress and Done in that order; archived cards are not in these
    /// collections and give null.
    /// </summary>
    private TaskCardViewModel? FindCard(string id)
    {
        return InboxTasks.Concat(ReadyTasks).Concat(InProgressTasks).Concat(DoneTasks)
            .FirstOrDefault(c => c.Id == id);
    }

    /// <summary>
    /// A null card clears every detail field to an empty string before the dispatch label is
    /// updated.
    /// </summary>
    private void UpdateDetailPanel(TaskCardViewModel? card)
    {
        if (card is null)
        {
            DetailTitle = "";
            DetailProject = "";
            DetailDescription = "";
            DetailDoneWhen = "";
            DetailLog = "";
            DetailResult = "";
            UpdateSelectedTaskDispatchUi();
            return;
        }

        DetailTitle = card.Task.Title;
        DetailProject = $"{card.Task.Project} · {BoardStatuses.DisplayName(card.Task.Status)} · Priorität {card.Task.Priority}";
        DetailDescription = card.Task.Description;
        DetailDoneWhen = card.Task.DoneWhen;
        DetailLog = string.Join(Environment.NewLine, card.Task.Log);
        // A blank or missing result is shown as a dash.
        DetailResult = string.IsNullOrWhiteSpace(card.Task.Result) ? "—" : card.Task.Result!;
        UpdateSelectedTaskDispatchUi();
    }

    /// <summary>
    /// The dispatch record is loaded from the service on every call.
    /// </summary>
    private void UpdateSelectedTaskDispatchUi()
    {
        var selectedId = SelectedTask?.Task.Id;
        if (selectedId is null)
        {
            SelectedTaskDispatchLabel = "";
            ShowSelectedTaskDispatchStatus = false;
            ShowSelectedTaskDispatchProgress = false;
            return;
        }

        var dispatch = AgentDispatchService.LoadDispatch();
        // Ordinal comparison matches task ids exactly. When the record belongs to another task, a
        // task with Done status still shows "Fertig" without progress.
        if (dispatch is null || !string.Equals(dispatch.TaskId, selectedId, StringComparison.Ordinal))
        {
            var isTaskDone = SelectedTask?.Task.Status == BoardStatuses.Done;
            if (isTaskDone)
            {
                SelectedTaskDispatchLabel = "Fertig";
                ShowSelectedTaskDispatchStatus = true;
                ShowSelectedTaskDispatchProgress = false;
            }
            else
            {
                SelectedTaskDispatchLabel = "";
                ShowSelectedTaskDispatchStatus = false;
                ShowSelectedTaskDispatchProgress = false;
            }

            return;
        }

        // Dispatched and running show the progress indicator. Completed, failed and cancelled show
        // a fixed label, and any other status is shown as its raw text.
        switch (dispatch.Status)
        {
            case "dispatched":
            case "running":
                SelectedTaskDispatchLabel = "Aufgabe wird ausgeführt…";
                ShowSelectedTaskDispatchStatus = true;
                ShowSelectedTaskDispatchProgress = true;
                break;
            case "completed":
                SelectedTaskDispatchLabel = "Fertig";
                ShowSelectedTaskDispatchStatus = true;
                ShowSelectedTaskDispatchProgress = false;
                break;
            case "failed":
                SelectedTaskDispatchLabel = "Fehlgeschlagen";
                ShowSelectedTaskDispatchStatus = true;
                ShowSelectedTaskDispatchProgress = false;
                break;
            case "cancelled":
                SelectedTaskDispatchLabel = "Abgebrochen";
                ShowSelectedTaskDispatchStatus = true;
                ShowSelectedTaskDispatchProgress = false;
                break;
            default:
                SelectedTaskDispatchLabel = dispatch.Status;
                ShowSelectedTaskDispatchStatus = true;
                ShowSelectedTaskDispatchProgress = false;
                break;
        }
    }

    private void UpdateDispatchStatus()
    {
        try
        {
            // A positive reconcile count reloads the board from the store and rebuilds the
            // columns, so the in-memory copy matches the store.
            if (DispatchWorkerReconciliation.Reconcile(_board) > 0)
            {
                _board = BoardStore.LoadBoard();
                RefreshColumns();
            }

            var dispatch = AgentDispatchService.LoadDispatch();
            // Migration runs before the active workers are read, so a legacy running dispatch
            // counts as a worker in this same pass.
            MigrateLegacyActiveDispatch(dispatch);
            var activeWorkers = DispatchWorkersService.GetActiveWorkers();
            var isActive = activeWorkers.Count > 0 || AgentDispatchService.IsActiveDispatch(dispatch);
            // The queue is tried only on the change from active to idle, once per transition,
            // because the flag is updated right after.
            if (_lastDispatchWasActive && !isActive)
            {
                TryProcessDispatchQueue();
            }

            _lastDispatchWasActive = isActive;

            // The idle branch shows the raw dispatch file, or a dash, and stops polling. It
            // returns before the JSON formatting below.
            if (!isActive)
            {
                DispatchStatusText = "Kein aktiver Cursor-Dispatch.";
                DispatchStatusLine = "Bereit";
                DispatchDetailJson = File.Exists(AgentDispatchService.DispatchPath)
                    ? File.ReadAllText(AgentDispatchService.DispatchPath)
                    : "—";
                StopDispatchPolling();
                RefreshActiveDispatchWorkers();
                RefreshDispatchQueue();
                UpdateActionButtons();
                return;
            }

            // Each worker gets one line. At 125 seconds, TotalMinutes is about 2.08, giving "2:05
            // Min."; at 40 seconds, it gives "40 Sek.". An unknown task id is shown instead of a
            // title.
            if (activeWorkers.Count > 1)
            {
                DispatchStatusLine = $"{activeWorkers.Count} Worker parallel";
                DispatchStatusText = string.Join(Environment.NewLine, activeWorkers.Select(w =>
                {
                    var title = _board.Tasks.FirstOrDefault(t => t.Id == w.TaskId)?.Title ?? w.TaskId;
                    var age = DateTime.UtcNow - w.DispatchedUtc;
                    var ageText = age.TotalMinutes >= 1
                        ? $"{(int)age.TotalMinutes}:{age.Seconds:D2} Min."
                        : $"{(int)age.TotalSeconds} Sek.";
                    return $"• {title} · seit {ageText}";
                }));
                StartDispatchPolling();
            }
            else if (activeWorkers.Count == 1)
            {
                // With exactly one worker, the line carries its age and, when present, the last
                // log lines.
                var worker = activeWorkers[0];
                var title = _board.Tasks.FirstOrDefault(t => t.Id == worker.TaskId)?.Title ?? worker.TaskId;
                var age = DateTime.UtcNow - worker.DispatchedUtc;
                var ageText = age.TotalMinutes >= 1
                    ? $"{(int)age.TotalMinutes}:{age.Seconds:D2} Min."
                    : $"{(int)age.TotalSeconds} Sek.";
                DispatchStatusLine = "Agent läuft…";
                DispatchStatusText = $"{title} · seit {ageText} (normal: 2–5 Min.)";
                var workerLog = ReadDispatchWorkerLogTail();
                if (!string.IsNullOrWhiteSpace(workerLog))
                {
                    DispatchStatusText += Environment.NewLine + workerLog;
                }

                StartDispatchPolling();
            }
            else if (dispatch is not null)
            {
                DispatchStatusLine = dispatch.Status switch
                {
                    "dispatched" => "Agent läuft…",
                    "running" => "Agent läuft…",
                    "completed" => "Fertig",
                    "failed" => "Fehlgeschlagen",
                    "cancelled" => "Abgebrochen",
                    _ => dispatch.Status,
                };
                // Only a dispatched or running record with a start time shows an age and keeps
                // polling.
                if (dispatch.Status is "dispatched" or "running" && dispatch.DispatchedUtc is { } dispatchedUtc)
                {
                    var age = DateTime.UtcNow - dispatchedUtc;
                    var ageText = age.TotalMinutes >= 1
                        ? $"{(int)age.TotalMinutes}:{age.Seconds:D2} Min."
                        : $"{(int)age.TotalSeconds} Sek.";
                    DispatchStatusText = $"Task {dispatch.TaskId} · läuft seit {ageText} (normal: 2–5 Min., bitte warten)";
                    var dispatchLog = ReadDispatchWorkerLogTail();
                    if (!string.IsNullOrWhiteSpace(dispatchLog))
                    {
                        DispatchStatusText += Environment.NewLine + dispatchLog;
                    }

                    StartDispatchPolling();
                }
                else
                {
                    // Other records show the task id, the local start time if known and the result
                    // if not blank, and stop polling.
                    DispatchStatusText =
                        $"Task {dispatch.TaskId}" +
                        (dispatch.DispatchedUtc is { } startedUtc ? $" · gestartet {startedUtc.ToLocalTime():yyyy-MM-dd HH:mm}" : "") +
                        (string.IsNullOrWhiteSpace(dispatch.Result) ? "" : " · " + dispatch.Result);
                    StopDispatchPolling();
                }
            }


            try
            {
                // A null record serializes as "null". If serialization throws, the raw file
                // content is shown instead.
                DispatchDetailJson = JsonSerializer.Serialize(dispatch, new JsonSerializerOptions { WriteIndented = true });
            }
            catch
            {
                DispatchDetailJson = File.Exists(AgentDispatchService.DispatchPath)
                    ? File.ReadAllText(AgentDispatchService.DispatchPath)
                    : "—";
            }

            UpdateSelectedTaskDispatchUi();
            RefreshActiveDispatchWorkers();
            RefreshDispatchQueue();
            UpdateActionButtons();
        }
        catch (BoardStore.StorageBlockedException ex)
        {
            ShowBoardStorageHint(ex);
        }
    }

    /// <summary>
    /// Registers a running single-dispatch record as a worker entry. It returns early for any other
    /// status or for a task that already has an active worker, so no duplicate entry is made.
    /// </summary>
    private static void MigrateLegacyActiveDispatch(AgentDispatch? dispatch)
    {
        if (dispatch is not { Status: "dispatched" or "running" })
        {
            return;
        }

        if (DispatchWorkersService.IsTaskActive(dispatch.TaskId))
        {
            return;
        }

        // A missing start time becomes now, so the age then counts from the migration. A blank
        // data directory falls back to the launcher's per-task directory.
        var worker = new DispatchWorkerEntry
        {
            TaskId = dispatch.TaskId,
            Status = dispatch.Status,
            DispatchedUtc = dispatch.DispatchedUtc ?? DateTime.UtcNow,
            WorkerDataDir = string.IsNullOrWhiteSpace(dispatch.WorkerDataDir)
                ? CursorLauncher.GetWorkerDataDir(dispatch.TaskId)
                : dispatch.WorkerDataDir,
            PromptFile = Path.Combine(AgentDispatchService.DispatchFolder, "prompt-" + dispatch.TaskId + ".md"),
        };
        DispatchWorkersService.Register(worker);
    }

    /// <summary>
    /// Delete is disabled for archived tasks; the result view is enabled only for Done or Archived
    /// tasks.
    /// </summary>
    private void UpdateActionButtons()
    {
        CanDeleteSelectedTask = SelectedTask is not null
            && SelectedTask.Task.Status != BoardStatuses.Archived;
        CanShowTaskResult = SelectedTask is not null
            && SelectedTask.Task.Status is BoardStatuses.Done or BoardStatuses.Archived;

        var dispatchTask = ResolveDispatchTask();
        CanDispatchToCursor = dispatchTask is not null
            && dispatchTask.Status is not (BoardStatuses.Done or BoardStatuses.Archived);
        // On the chat page, any non-blank prompt, title or description enables dispatch even
        // without a dispatchable task.
        if (!CanDispatchToCursor && IsChatPage)
        {
            if (!string.IsNullOrWhiteSpace(PromptCompilerInput)
                || !string.IsNullOrWhiteSpace(NewTitle)
                || !string.IsNullOrWhiteSpace(NewDescription))
            {
                CanDispatchToCursor = true;
            }
        }

        var dispatch = AgentDispatchService.LoadDispatch();
        // Cancel is enabled while any worker is active or the dispatch record counts as active.
        CanCancelDispatch = DispatchWorkersService.HasActiveWorkers
            || AgentDispatchService.IsActiveDispatch(dispatch);
    }

    /// <summary>
    /// Only one timer ever exists; a second call returns. Each tick re-runs UpdateDispatchStatus on
    /// the UI thread, and that method stops the timer once nothing is active.
    /// </summary>
    private void StartDispatchPolling()
    {
        if (_dispatchPollTimer is not null)
        {
            return;
        }

        _dispatchPollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _dispatchPollTimer.Tick += (_, _) => UpdateDispatchStatus();
        _dispatchPollTimer.Start();
    }

    private void StopDispatchPolling()
    {
        if (_dispatchPollTimer is null)
        {
            return;
        }

        _dispatchPollTimer.Stop();
        // The field is cleared so the next start creates a new timer.
        _dispatchPollTimer = null;
    }

    /// <summary>Letzte Log-Zeilen eines Cursor-Workers für die laufende Anzeige.</summary>
    private static string ReadDispatchWorkerLogTail(int maxLines = 2)
    {
        try
        {
            var tail = DispatchWorkerReconciliation.ReadTail(maxLines);
            // Two tail lines "a" and "b" give "Log: a · b", and no lines give "". Read errors also
            // give "", so the status display never fails on the log.
            return tail.Length == 0 ? "" : "Log: " + string.Join(" · ", tail);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// The counts come from the in-memory board; a missing dispatch record shows "bereit".
    /// </summary>
    private void UpdateSystemStatus()
    {
        var ready = _board.Tasks.Count(t => t.Status == BoardStatuses.Ready);
        var inProgress = _board.Tasks.Count(t => t.Status == BoardStatuses.InProgress);
        var dispatch = AgentDispatchService.LoadDispatch();
        SystemStatusLine =
            $"Dispatch: {dispatch?.Status ?? "bereit"} · {inProgress} in Arbeit · {ready} bereit";
    }

    private void UpdatePageChrome(BoardNavSection section)
    {
        // Exactly one page flag becomes true for a given section. The dispatch action is shown on
        // the Board and Dispatch pages.
        IsMailPage = section == BoardNavSection.Mail;
        IsDelegationsPage = section == BoardNavSection.Delegations;
        IsTranscriptPage = section == BoardNavSection.Transcript;
        IsBoardPage = section == BoardNavSection.Board;
        IsChatPage = section == BoardNavSection.Chat;
        IsProjectsPage = section == BoardNavSection.Projekte;
        IsSkillsPage = section == BoardNavSection.Skills;
        IsDispatchPage = section == BoardNavSection.Dispatch;
        IsLogsPage = section == BoardNavSection.Logs;
        IsRagAnalyticsPage = section == BoardNavSection.RagAnalytics;
        IsArchivePage = section == BoardNavSection.Archiv;
        ShowDispatchAction = IsBoardPage || IsDispatchPage;

        // On this section, the title depends on the selected tool. It returns before the switch
        // below, so the subtitle comes from ApplyWerkzeugPageSubtitle.
        if (section == BoardNavSection.RagAnalytics)
        {
            var werkzeugTitle = SelectedWerkzeug switch
            {
                WerkzeugTool.OffeneAngaben
                    or WerkzeugTool.YouTubeTranscript
                    or WerkzeugTool.TextToSpeech
                    or WerkzeugTool.HostingerDeploy
                    or WerkzeugTool.SucheTest => "Tools",
                _ => "Einstellungen",
            };
            PageTitle = werkzeugTitle;
            ApplyWerkzeugPageSubtitle();
            NotifyWerkzeugVisibilityChanged();
            return;
        }

        // The Skills subtitle comes from InstructionsSummary, and any unlisted section falls back
        // to "Board" with the current SummaryText.
        var (title, subtitle) = section switch
        {
            BoardNavSection.Mail => (
                "Wichtige Mails",
                "Posteingang von Gmail und GMX — persönlich und bekannte Absender bleiben, Werbung und Newsletter werden ausgeblendet."),
            BoardNavSection.Delegations => (
                "Laufende Aufträge",
                "Wer arbeitet woran? Modell, Stufe und Lebenszeichen aus Laufzettel, Brückenlog und Dateizeiten."),
            BoardNavSection.Transcript => (
                "Mitschnitte",
                "Vorhandene Agenten-Mitschnitte lesen. Die Protokolle externer Delegationen stehen bei den laufenden Aufträgen."),
            BoardNavSection.Board => (
                "Aufgaben",
                "Board-Aufgaben und Agentenläufe auf einen Blick. Agentenläufe sind nur Anzeige."),
            BoardNavSection.Chat => (
                "Arbeitsplatz",
                "Aufgabe beschreiben, Agent starten und den Fortschritt direkt mitlesen."),
            BoardNavSection.Projekte => (
                "Projekte",
                "Alle LorbeRo-Projekte mit Fortschritt, Features und letzter Bearbeitung."),
            BoardNavSection.Skills => (
                "Regeln & Skills",
                InstructionsSummary),
            BoardNavSection.Dispatch => (
                "Agent-Steuerung",
                "Bisheriger Cursor-Board-Worker. Aktuelle Claude-, Codex- und Composer-Brückenaufträge stehen unter „Laufende Aufträge“."),
            BoardNavSection.Logs => (
                "Logs",
                "Chronologisches Protokoll aller Board-Aktivitäten."),
            BoardNavSection.Archiv => (
                "Archiv",
                "Erledigte Tasks nach Curator-Lauf — älter als 14 Tage aus dem Board."),
            _ => ("Board", SummaryText),
        };

        PageTitle = title;
        PageSubtitle = subtitle;
    }

    /// <summary>
    /// Archived cards are ordered by most recent update first. The archive selection is restored by
    /// id, or becomes null when the task is gone.
    /// </summary>
    private void RefreshArchive()
    {
        try
        {
            var selectedId = SelectedArchivedTask?.Id;
            var doc = BoardStore.LoadArchive();
            ArchivedTasks.Clear();
            foreach (var task in doc.Tasks.OrderByDescending(t => t.UpdatedUtc))
            {
                ArchivedTasks.Add(new TaskCardViewModel(task));
            }

            SelectedArchivedTask = selectedId is null
                ? null
                : ArchivedTasks.FirstOrDefault(c => c.Id == selectedId);
        }
        catch (BoardStore.StorageBlockedException ex)
        {
            ShowBoardStorageHint(ex);
        }
    }
}
