/*
 * Keeps the board view in sync with files on disk, drives the chat-page task form and its pipeline
 * display, and hosts the website deploy commands. A FileSystemWatcher on the board folder reacts
 * to board.json and dispatch.json changes by debouncing a Reload on the UI thread, with one
 * delayed retry if Reload throws. Changes to dispatch-worker.log only refresh the dispatch status.
 * Form fields, acceptance criteria and prompt compiler input are loaded from a card, edited, then
 * written back by SaveChatTaskInternal, which updates the task matching _activeChatTaskId or
 * creates a new one. Deploy commands run a service step on the thread pool while
 * IsHostingerDeployRunning blocks re-entry, and append to one shared log text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalriVo.Models;
using GalriVo.Services;
using System.Threading.Tasks;
using System.Windows;

namespace GalriVo.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Creates the board folder first, because FileSystemWatcher's constructor rejects a directory
    /// that does not exist. Any failure during setup is logged and swallowed, so the app keeps
    /// running without live reload instead of crashing.
    /// </summary>
    private void StartWatching()
    {
        try
        {
            Directory.CreateDirectory(BoardStore.BoardRoot);
            // Watches every file in the folder; the handlers do the filtering by name.
            _watcher = new FileSystemWatcher(BoardStore.BoardRoot)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size |
                               NotifyFilters.LastWrite,
                Filter = "*.*"
            };
            // Watcher events arrive on a thread-pool thread, so handlers must not touch UI state
            // directly; work reaches the UI through ScheduleReload or Dispatcher.BeginInvoke.
            _watcher.Changed += (_, e) => HandleWatchEvent("Datei geändert", e.Name);
            _watcher.Created += (_, e) => HandleWatchEvent("Datei erstellt", e.Name);
            // Both the old and the new name are checked, so a file renamed onto or away from
            // board.json or dispatch.json still triggers a reload.
            _watcher.Renamed += (_, e) =>
            {
                try
                {
                    if (IsWatchedBoardFile(e.Name) || IsWatchedBoardFile(e.OldName))
                    {
                        // e.Name can be null, in which case the old name is passed for the log
                        // line.
                        HandleWatchEvent("Datei umbenannt", e.Name ?? e.OldName);
                    }
                    else if (e.Name == "dispatch-worker.log")
                    {
                        // The worker log only refreshes the status display and never reloads the
                        // board; Application.Current is null during shutdown, which skips the
                        // call.
                        Application.Current?.Dispatcher.BeginInvoke(new Action(UpdateDispatchStatus));
                    }
                }
                catch (Exception ex)
                {
                    AppDiagnostics.LogException("WATCH", ex, "Renamed-Handler");
                }
            };
            // Events are raised only from here on, so every handler is attached before the first
            // event can arrive.
            _watcher.EnableRaisingEvents = true;
            AppDiagnostics.Log("WATCH", "FileSystemWatcher aktiv auf " + BoardStore.BoardRoot);
        }
        catch (Exception ex)
        {
            AppDiagnostics.LogException("WATCH", ex, "FileSystemWatcher konnte nicht gestartet werden");
        }
    }

    /// <summary>
    /// Exact, case-sensitive match on the bare file name; other casing or other files are ignored.
    /// </summary>
    private static bool IsWatchedBoardFile(string? name) =>
        name == "board.json"
        || name == "dispatch.json";

    /// <summary>
    /// Shared by the Changed and Created handlers; a single save can fire several events, which
    /// ScheduleReload collapses into one reload.
    /// </summary>
    private void HandleWatchEvent(string action, string? name)
    {
        try
        {
            if (IsWatchedBoardFile(name))
            {
                AppDiagnostics.Log("WATCH", action + ": " + name);
                ScheduleReload();
            }
            else if (name == "dispatch-worker.log")
            {
                Application.Current?.Dispatcher.BeginInvoke(new Action(UpdateDispatchStatus));
            }
        }
        catch (Exception ex)
        {
            AppDiagnostics.LogException("WATCH", ex, "Watch-Handler");
        }
    }

    /// <summary>
    /// Debounces reloads: each call restarts a 500 ms DispatcherTimer, so Reload runs once, 500 ms
    /// after the last event. For example, events at 0, 100 and 300 ms lead to a single Reload at
    /// about 800 ms.
    /// </summary>
    private void ScheduleReload()
    {
        var app = Application.Current;
        if (app == null)
        {
            return;
        }

        var dispatcher = app.Dispatcher;
        // A DispatcherTimer has to be created and started on the dispatcher thread, so calls from
        // the watcher thread re-post themselves and return.
        if (!dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(ScheduleReload));
            return;
        }

        // Timer and Tick handler are created once and reused; attaching the handler on every call
        // would run Reload several times per tick.
        if (_reloadDebounceTimer == null)
        {
            _reloadDebounceTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            _reloadDebounceTimer.Tick += (_, _) =>
            {
                // Stopping first makes the timer one-shot; without it Reload would repeat every
                // 500 ms.
                _reloadDebounceTimer?.Stop();
                try
                {
                    Reload();
                }
                catch (Exception ex)
                {
                    AppDiagnostics.LogException("BOARD", ex, "Reload nach Dateiänderung fehlgeschlagen — Retry in 1 s");
                    // A failed reload is retried once after one second instead of being left until
                    // the next file event.
                    ScheduleReloadRetryOnce();
                }
            };
        }
        // Stop followed by Start resets the countdown to the full interval.
        _reloadDebounceTimer.Stop();
        _reloadDebounceTimer.Start();
    }

    /// <summary>
    /// Runs one delayed retry of Reload; a failure there is only logged and schedules nothing
    /// further, so retries cannot loop. It needs no dispatcher check because it is called from the
    /// debounce Tick handler, which already runs on the UI thread.
    /// </summary>
    private void ScheduleReloadRetryOnce()
    {
        var app = Application.Current;
        if (app == null)
        {
            return;
        }

        if (_reloadRetryTimer == null)
        {
            _reloadRetryTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1),
            };
            _reloadRetryTimer.Tick += (_, _) =>
            {
                _reloadRetryTimer?.Stop();
                try
                {
                    Reload();
                }
                catch (Exception ex)
                {
                    AppDiagnostics.LogException("BOARD", ex, "Reload-Retry nach Dateiänderung fehlgeschlagen");
                }
            };
        }
        // Restarting also covers a retry that is already pending: a new failure pushes it back by
        // a full second rather than queuing a second one.
        _reloadRetryTimer.Stop();
        _reloadRetryTimer.Start();
    }

    /// <summary>
    /// Builds the id suffix from a title: lowercase, every non-letter/digit becomes a dash, dashes
    /// are trimmed, runs are collapsed, and the result is cut to 40 chars. Example: "Fix Login –
    /// Bug!" becomes "fix-login---bug-", then "fix-login-bug". Letters such as umlauts are kept,
    /// because char.IsLetterOrDigit accepts them; an all-symbol title yields an empty string.
    /// </summary>
    private static string Slugify(string text)
    {
        var lower = new string(text.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-')
            .ToArray()).Trim('-');
        // The loop is needed because one Replace pass turns "---" into "--".
        while (lower.Contains("--", StringComparison.Ordinal))
        {
            lower = lower.Replace("--", "-", StringComparison.Ordinal);
        }

        // The trailing-dash trim matters when the cut at 40 lands right after a separator.
        return lower.Length > 40 ? lower[..40].TrimEnd('-') : lower;
    }

    /// <summary>
    /// Rebuilds the six fixed steps. SetPipelineStep finds steps by these Key values, so renaming a
    /// key here silently stops that step's state updates.
    /// </summary>
    private void InitializeChatPipelineSteps()
    {
        ChatPipelineSteps.Clear();
        ChatPipelineSteps.Add(new TaskPipelineStepViewModel { Key = "task", Label = "1 · Aufgabe", Hint = "Links — optional Titel/Kriterien" });
        ChatPipelineSteps.Add(new TaskPipelineStepViewModel { Key = "grounding", Label = "2 · Grounding", Hint = "▶ Kompilieren (baut Prompt)" });
        ChatPipelineSteps.Add(new TaskPipelineStepViewModel { Key = "ready", Label = "3 · Bereit", Hint = "Board Ready — optional, kein Auto-Start" });
        ChatPipelineSteps.Add(new TaskPipelineStepViewModel { Key = "execution", Label = "4 · Ausführung", Hint = "▶ An Cursor senden oder Strg+V im Chat" });
        ChatPipelineSteps.Add(new TaskPipelineStepViewModel { Key = "evaluation", Label = "5 · Prüfung", Hint = "Build (+ Jury nur Maximal)" });
        ChatPipelineSteps.Add(new TaskPipelineStepViewModel { Key = "done", Label = "6 · Fertig", Hint = "Board-Status Fertig" });
    }

    /// <summary>
    /// Seeds the default labels only into an empty list, so edited criteria are never replaced; the
    /// defaults start both required and completed.
    /// </summary>
    private void EnsureDefaultAcceptanceCriteria()
    {
        if (AcceptanceCriteria.Count > 0)
        {
            return;
        }

        foreach (var label in DefaultAcceptanceCriterionLabels)
        {
            AcceptanceCriteria.Add(new TaskAcceptanceCriterionViewModel
            {
                Label = label,
                IsRequired = true,
                IsCompleted = true,
            });
        }
    }

    /// <summary>Öffnet das Board-Formular zum Anlegen einer neuen Aufgabe.</summary>
    [RelayCommand]
    private void UseNewBoardTaskForm()
    {
        // ResetBoardTaskFormFields also clears _activeChatTaskId, so no earlier task id stays
        // attached to the empty form.
        IsBoardTaskFormEditMode = false;
        SelectedTask = null;
        ResetBoardTaskFormFields();
    }

    /// <summary>Lädt die Kanban-Auswahl in das Formular (Bearbeiten).</summary>
    [RelayCommand]
    private void UseEditBoardTaskForm()
    {
        // Edit mode needs a selected card; otherwise an information box is shown and the form
        // stays as it is.
        if (SelectedTask == null)
        {
            MessageBox.Show(
                "Bitte zuerst eine Aufgabe im Kanban auswählen.",
                "Board",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        IsBoardTaskFormEditMode = true;
        LoadBoardTaskFormFromCard(SelectedTask);
    }

    /// <summary>
    /// Requires either a selected card or an active task id. A selected card wins and replaces
    /// _activeChatTaskId, so the save updates that task. Storage-blocked errors from the save path
    /// are shown as a hint instead of propagating.
    /// </summary>
    [RelayCommand]
    private void SaveBoardTaskFromForm()
    {
        try
        {
            EnsureWritableBoard();
            if (SelectedTask == null && string.IsNullOrWhiteSpace(_activeChatTaskId))
            {
                MessageBox.Show(
                    "Keine Aufgabe ausgewählt.",
                    "Board",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            if (SelectedTask != null)
            {
                _activeChatTaskId = SelectedTask.Task.Id;
            }

            SaveChatTaskInternal();
            SummaryText = "Aufgabe „" + NewTitle.Trim() + "“ gespeichert.";
        }
        catch (BoardStore.StorageBlockedException ex)
        {
            ShowBoardStorageHint(ex);
        }
    }

    /// <summary>
    /// Priority resets to 3 and project to "General"; acceptance criteria are left alone here, and
    /// callers clear them separately.
    /// </summary>
    private void ResetBoardTaskFormFields()
    {
        _activeChatTaskId = null;
        NewTitle = "";
        NewDescription = "";
        NewDoneWhen = "";
        NewPriority = 3;
        SelectedProject = "General";
        NewConstraints = "";
    }

    /// <summary>
    /// Copies the card's task into the form and sets _activeChatTaskId so that a later save updates
    /// this task. The chat-page extras (criteria, summary, prompt compiler input, pipeline) are
    /// reloaded only when IsChatPage is true.
    /// </summary>
    private void LoadBoardTaskFormFromCard(TaskCardViewModel card)
    {
        var task = card.Task;
        _activeChatTaskId = task.Id;
        NewTitle = task.Title;
        NewDescription = task.Description;
        NewDoneWhen = task.DoneWhen;
        NewPriority = task.Priority;
        SelectedProject = task.Project;
        NewConstraints = task.Constraints ?? "";

        if (IsChatPage)
        {
            AcceptanceCriteria.Clear();
            // A task without stored criteria gets the default set, because the list has just been
            // cleared.
            if (task.AcceptanceCriteria.Count > 0)
            {
                foreach (var criterion in task.AcceptanceCriteria)
                {
                    AcceptanceCriteria.Add(new TaskAcceptanceCriterionViewModel(criterion));
                }
            }
            else
            {
                EnsureDefaultAcceptanceCriteria();
            }

            ChatTaskIdDisplay = task.Id;
            ChatTaskSummary = $"{BoardStatuses.DisplayName(task.Status)} · {task.Project} · Prio {task.Priority}";
            // Compile state is cleared before the input is restored, so results of the previous
            // task are not shown beside the new task's input.
            ClearActiveChatCompileState();
            RestorePromptCompilerInputForTask(task);
            RefreshPromptCompilerPanel();
            UpdateChatPipelineSteps();
        }
    }

    private void TryRestorePromptCompilerInput(AgentTask task) =>
        RestorePromptCompilerInputForTask(task);

    /// <summary>
    /// A saved draft for the task id takes priority; the input is seeded from the task only when
    /// the draft is null or whitespace.
    /// </summary>
    private void RestorePromptCompilerInputForTask(AgentTask task)
    {
        string? draft = PromptCompilerDraftStore.Load(task.Id);
        if (!string.IsNullOrWhiteSpace(draft))
        {
            PromptCompilerInput = draft.Trim();
            return;
        }

        SeedPromptCompilerInputFromTask(task);
    }

    /// <summary>
    /// Fills the input only when it currently holds placeholder or invalid text, so user text is
    /// never overwritten. The description is preferred and the title is the fallback; if both are
    /// unusable the input stays unchanged.
    /// </summary>
    private void SeedPromptCompilerInputFromTask(AgentTask task)
    {
        if (!PromptCompilerInputHelper.IsPlaceholderOrInvalid(PromptCompilerInput))
        {
            return;
        }

        if (!PromptCompilerInputHelper.IsPlaceholderOrInvalid(task.Description))
        {
            PromptCompilerInput = task.Description.Trim();
            return;
        }

        if (!string.IsNullOrWhiteSpace(task.Title))
        {
            PromptCompilerInput = task.Title.Trim();
        }
    }

    /// <summary>
    /// Returns the chat page to an unsaved draft. The criteria are cleared before seeding, because
    /// EnsureDefaultAcceptanceCriteria adds nothing to a non-empty list.
    /// </summary>
    private void ResetChatTaskDraft()
    {
        _activeChatTaskId = null;
        ResetBoardTaskFormFields();
        AcceptanceCriteria.Clear();
        EnsureDefaultAcceptanceCriteria();
        ChatTaskIdDisplay = "Entwurf";
        ChatTaskSummary = "Neue Aufgabe — optional nur Projekt/Prio, Rest aus Chat";
        PromptCompilerInput = "";
        _lastChatContextTaskId = null;
        ClearActiveChatCompileState();
        UpdateChatPipelineSteps();
    }

    /// <summary>
    /// A null card means no selection, and the form becomes a draft; otherwise the card is loaded
    /// in edit mode and remembered in _lastChatContextTaskId.
    /// </summary>
    private void LoadChatTaskContext(TaskCardViewModel? card)
    {
        if (card == null)
        {
            ResetChatTaskDraft();
            RefreshPromptCompilerPanel();
            _lastChatContextTaskId = null;
            return;
        }

        IsBoardTaskFormEditMode = true;
        LoadBoardTaskFormFromCard(card);
        _lastChatContextTaskId = card.Id;
        UpdateActionButtons();
    }

    [RelayCommand]
    private void AddAcceptanceCriterion()
    {
        // Whitespace-only input is ignored. New criteria are marked required but, unlike the
        // defaults, are not marked completed here.
        var text = NewAcceptanceCriterionInput.Trim();
        if (text.Length == 0)
        {
            return;
        }

        AcceptanceCriteria.Add(new TaskAcceptanceCriterionViewModel
        {
            Label = text,
            IsRequired = true,
        });
        NewAcceptanceCriterionInput = "";
    }

    [RelayCommand]
    private void RemoveAcceptanceCriterion(TaskAcceptanceCriterionViewModel? item)
    {
        if (item == null)
        {
            return;
        }

        AcceptanceCriteria.Remove(item);
    }

    [RelayCommand]
    private void SaveChatTask()
    {
        try
        {
            SaveChatTaskInternal();
        }
        catch (BoardStore.StorageBlockedException ex)
        {
            ShowBoardStorageHint(ex);
        }
    }

    [RelayCommand]
    private void SaveChatTaskReady()
    {
        try
        {
            SaveChatTaskInternal(BoardStatuses.Ready);
        }
        catch (BoardStore.StorageBlockedException ex)
        {
            ShowBoardStorageHint(ex);
        }
    }

    /// <summary>
    /// Central save path for the form and chat commands. Updates the task whose Id equals
    /// _activeChatTaskId if it is still on the board; otherwise creates a new task and makes it
    /// active. After SaveAndRefresh the card is looked up again by id, and the summary, buttons,
    /// prompt draft and pipeline are refreshed.
    /// </summary>
    private void SaveChatTaskInternal(string? targetStatus = null)
    {
        EnsureWritableBoard();
        var title = NewTitle.Trim();
        if (title.Length == 0)
        {
            // An empty title becomes a default with the local time, such as "Neue Aufgabe 14:05".
            title = $"Neue Aufgabe {DateTime.Now:HH:mm}";
        }

        // Stored timestamps use UTC, while log lines and default titles use local time.
        var now = DateTime.UtcNow;
        var doneWhen = BuildDoneWhenText();
        // Only criteria whose model label is empty are dropped.
        var criteria = AcceptanceCriteria
            .Select(c => c.ToModel())
            .Where(c => c.Label.Length > 0)
            .ToList();

        AgentTask task;
        // If the active id no longer exists on the board, a new task is created instead of
        // updating one.
        if (_activeChatTaskId != null && _board.Tasks.Any(t => t.Id == _activeChatTaskId))
        {
            task = _board.Tasks.First(t => t.Id == _activeChatTaskId);
            task.Title = title;
            task.Description = ResolveChatTaskDescriptionForSave();
            task.DoneWhen = doneWhen;
            // Priority is clamped to 1–9; for example 0 is saved as 1 and 12 as 9.
            task.Priority = Math.Clamp(NewPriority, 1, 9);
            task.Project = SelectedProject;
            task.Constraints = NewConstraints.Trim();
            task.AcceptanceCriteria = criteria;
            task.UpdatedUtc = now;
            task.Log.Add($"{DateTime.Now:yyyy-MM-dd HH:mm} Im Chat aktualisiert");
        }
        else
        {
            // The candidate id is the UTC date plus the title slug, with "aufgabe" when the title
            // slugs to nothing; it goes through BoardStore.FreeTaskId together with the board.
            var slug = Slugify(title);
            if (slug.Length == 0)
            {
                slug = "aufgabe";
            }

            task = new AgentTask
            {
                Id = BoardStore.FreeTaskId(_board, $"{now:yyyy-MM-dd}-{slug}"),
                Title = title,
                Description = ResolveChatTaskDescriptionForSave(),
                DoneWhen = doneWhen,
                Status = targetStatus ?? BoardStatuses.Inbox,
                Priority = Math.Clamp(NewPriority, 1, 9),
                Project = SelectedProject,
                Constraints = NewConstraints.Trim(),
                AcceptanceCriteria = criteria,
                CreatedUtc = now,
                UpdatedUtc = now,
                Log = [$"{DateTime.Now:yyyy-MM-dd HH:mm} Im Chat angelegt"],
            };
            _board.Tasks.Add(task);
            _activeChatTaskId = task.Id;
        }

        // An in-progress task keeps its status, so saving as Ready does not pull a running task
        // back.
        if (targetStatus != null && task.Status != BoardStatuses.InProgress)
        {
            task.Status = targetStatus;
        }

        AppDiagnostics.Log("BOARD", "Chat-Task gespeichert: " + task.Id);
        SaveAndRefresh();
        SelectedTask = FindCard(task.Id);
        ChatTaskIdDisplay = task.Id;
        ChatTaskSummary = $"{BoardStatuses.DisplayName(task.Status)} · {task.Project} · Prio {task.Priority}";
        UpdateActionButtons();
        SavePromptCompilerDraftForCurrentTask();
        UpdateChatPipelineSteps();
    }

    /// <summary>
    /// The prompt compiler input wins when it is usable and either the form description is unusable
    /// or the compiler text is at least as long. Example: compiler "Add export button to report"
    /// (27 chars) against form "Export" (6) picks the compiler text. If the compiler input is
    /// unusable, the form text is returned even when it is unusable too.
    /// </summary>
    private string ResolveChatTaskDescriptionForSave()
    {
        var fromCompiler = PromptCompilerInput.Trim();
        var fromForm = NewDescription.Trim();
        if (!PromptCompilerInputHelper.IsPlaceholderOrInvalid(fromCompiler)
            && (PromptCompilerInputHelper.IsPlaceholderOrInvalid(fromForm)
                || fromCompiler.Length >= fromForm.Length))
        {
            return fromCompiler;
        }

        return fromForm;
    }

    /// <summary>
    /// Writes the criteria as a checklist, one line each, such as "[x] Build passes (Pflicht)" for
    /// a completed required item, then appends NewDoneWhen as the last line. Blank labels are
    /// skipped; with no criteria and no extra text the result is an empty string.
    /// </summary>
    private string BuildDoneWhenText()
    {
        var lines = new List<string>();
        foreach (var criterion in AcceptanceCriteria)
        {
            if (string.IsNullOrWhiteSpace(criterion.Label))
            {
                continue;
            }

            var prefix = criterion.IsCompleted ? "[x]" : "[ ]";
            var suffix = criterion.IsRequired ? " (Pflicht)" : "";
            lines.Add(prefix + " " + criterion.Label.Trim() + suffix);
        }

        var extra = NewDoneWhen.Trim();
        if (extra.Length > 0)
        {
            lines.Add(extra);
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Derives each step's complete and active flags from the active task, whether compile history
    /// exists, whether a dispatch worker runs for the task, and the required criteria. Without an
    /// active task the status counts as Inbox. Example: a saved Inbox task with compile history
    /// marks task and grounding complete and makes ready active.
    /// </summary>
    private void UpdateChatPipelineSteps()
    {
        // Rebuilt when empty so that SetPipelineStep finds its keys.
        if (ChatPipelineSteps.Count == 0)
        {
            InitializeChatPipelineSteps();
        }

        var task = _activeChatTaskId == null
            ? null
            : _board.Tasks.FirstOrDefault(t => t.Id == _activeChatTaskId);

        var hasGrounding = PromptCompilerHistory.Count > 0;
        var isRunning = task != null && DispatchWorkersService.IsTaskActive(task.Id);
        var status = task?.Status ?? BoardStatuses.Inbox;
        // All() is true on an empty sequence, so with no required criteria the evaluation step
        // needs only Done status.
        var allRequiredDone = AcceptanceCriteria
            .Where(c => c.IsRequired)
            .All(c => c.IsCompleted);

        SetPipelineStep("task", task != null, task == null);
        SetPipelineStep("grounding", hasGrounding, task != null && !hasGrounding);
        SetPipelineStep("ready", status == BoardStatuses.Ready || status == BoardStatuses.InProgress || status == BoardStatuses.Done,
            hasGrounding && status == BoardStatuses.Inbox);
        SetPipelineStep("execution", status == BoardStatuses.Done, status == BoardStatuses.InProgress || isRunning);
        SetPipelineStep("evaluation", status == BoardStatuses.Done && allRequiredDone,
            status == BoardStatuses.InProgress && !isRunning && task?.Result != null);
        SetPipelineStep("done", status == BoardStatuses.Done, false);
    }

    /// <summary>
    /// A step is never both complete and active; unknown keys are ignored.
    /// </summary>
    private void SetPipelineStep(string key, bool isComplete, bool isActive)
    {
        var step = ChatPipelineSteps.FirstOrDefault(s => s.Key == key);
        if (step == null)
        {
            return;
        }

        step.IsComplete = isComplete;
        step.IsActive = isActive && !isComplete;
    }

    /// <summary>
    /// Cancels any running text-to-speech before disposing the player, after the delegation and
    /// mail view models are disposed.
    /// </summary>
    public void Shutdown()
    {
        Delegations.Dispose();
        Mail.Dispose();
        _textToSpeechCts?.Cancel();
        TextToSpeechPlayer.Dispose();
    }
    public DelegationsViewModel Delegations { get; }

    /// <summary>
    /// SystemNavItems and LegacyNavItems split the same list on whether Section is Dispatch; a null
    /// Section compares as the enum's default value.
    /// </summary>
    public IEnumerable<WerkzeugNavItemViewModel> SystemNavItems =>
        EinstellungenNavItems.Where(n => n.Section.GetValueOrDefault() != BoardNavSection.Dispatch);

    public IEnumerable<WerkzeugNavItemViewModel> LegacyNavItems =>
        EinstellungenNavItems.Where(n => n.Section.GetValueOrDefault() == BoardNavSection.Dispatch);

    /// <summary>
    /// The transcript destination only opens the transcript section and explains in the subtitle
    /// that the run has no shared transcript id. Otherwise the projects section opens and the run's
    /// Project is matched case-insensitively against each card's name, id or last folder name, for
    /// example "C:\work\shop\" gives "shop". Only a single match is selected; zero or several clear
    /// the selection and set an explanatory subtitle.
    /// </summary>
    private void NavigateFromDelegation(DelegationProgress run, string destination)
    {
        if (destination == "Mitschnitt")
        {
            OpenNavSection(BoardNavSection.Transcript);
            PageSubtitle = "Mitschnitte des Boards; Brückenlauf „"
                + run.Assignment + "“ hat noch keine gemeinsame Mitschnittkennung.";
            return;
        }

        OpenNavSection(BoardNavSection.Projekte);
        var matches = ProjectCards.Where(project => string.Equals(project.Name, run.Project, StringComparison.OrdinalIgnoreCase)
            || string.Equals(project.Id, run.Project, StringComparison.OrdinalIgnoreCase)
            || string.Equals(Path.GetFileName((project.Project.FolderPath ?? "").TrimEnd('\\', '/')), run.Project, StringComparison.OrdinalIgnoreCase)).ToArray();
        SelectedProjectCard = matches.Length == 1 ? matches[0] : null;
        if (SelectedProjectCard == null)
            PageSubtitle = "Projekt „" + run.Project + "“ ist im Board-Katalog nicht eindeutig zugeordnet.";
    }

    /// <summary>
    /// Read straight from the deploy service, so the view sees a new value only after
    /// OnPropertyChanged is raised for it.
    /// </summary>
    public bool HostingerHasSshKey => HostingerWebsiteDeployService.HasPrivateKey;

    /// <summary>
    /// Re-raises the key flag, sets the status from it, and writes a note into the log only while
    /// the log is still empty.
    /// </summary>
    private void RefreshHostingerDeployPanel()
    {
        OnPropertyChanged(nameof(HostingerHasSshKey));
        HostingerDeployStatus = HostingerWebsiteDeployService.HasPrivateKey
            ? "SSH-Schlüssel gefunden."
            : "SSH-Schlüssel fehlt — zuerst „SSH-Schlüssel“ öffnen.";
        if (string.IsNullOrWhiteSpace(HostingerDeployLog))
        {
            HostingerDeployLog = "shop/config.php auf dem Server wird beim Upload nicht überschrieben.";
        }
    }

    /// <summary>
    /// All five deploy commands share CanRunHostingerDeploy, which is false while a step is
    /// running.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRunHostingerDeploy))]
    private Task HostingerApplySetupAsync() =>
        RunHostingerDeployStepAsync("Einrichtung", HostingerWebsiteDeployService.ApplySetup);

    [RelayCommand(CanExecute = nameof(CanRunHostingerDeploy))]
    private Task HostingerCompareAsync() =>
        RunHostingerDeployStepAsync("Vergleich", HostingerWebsiteDeployService.RunCompare);

    [RelayCommand(CanExecute = nameof(CanRunHostingerDeploy))]
    private Task HostingerSyncAsync() =>
        RunHostingerDeployStepAsync("Sync", HostingerWebsiteDeployService.RunSync);

    [RelayCommand(CanExecute = nameof(CanRunHostingerDeploy))]
    private Task HostingerDeployAsync() =>
        RunHostingerDeployStepAsync("Upload", HostingerWebsiteDeployService.RunUpload);

    [RelayCommand(CanExecute = nameof(CanRunHostingerDeploy))]
    private Task HostingerAllInOneAsync() =>
        RunHostingerDeployStepAsync("Sync + Upload", HostingerWebsiteDeployService.RunFullWorkflow);

    [RelayCommand]
    private void OpenHostingerSshKeyTool()
    {
        // The tool's result message goes both into the status and into the log.
        var result = HostingerWebsiteDeployService.OpenSshKeyTool();
        HostingerDeployStatus = result.Message;
        AppendHostingerDeployLog(result.Message);
    }

    [RelayCommand]
    private void OpenShopAdminZugang()
    {
        // Only a failed launch changes the status, which then shows the expected path.
        if (!HostingerWebsiteDeployService.OpenShopAdminZugang())
        {
            HostingerDeployStatus = "Shop-Admin-Zugang nicht gefunden: "
                + HostingerWebsiteDeployService.ShopAdminZugangExe;
        }
    }

    [RelayCommand]
    private void OpenBetaZugang()
    {
        if (!HostingerWebsiteDeployService.OpenBetaZugang())
        {
            HostingerDeployStatus = "Beta-Zugang nicht gefunden: "
                + HostingerWebsiteDeployService.BetaZugangExe;
        }
    }

    private bool CanRunHostingerDeploy() => !IsHostingerDeployRunning;

    /// <summary>
    /// Runs one blocking service step on the thread pool so the UI stays responsive; the await
    /// resumes on the calling UI thread, where status, log and message boxes are updated. The
    /// running flag is cleared in finally, even after an exception. silent suppresses message boxes
    /// but not logging.
    /// </summary>
    private async Task RunHostingerDeployStepAsync(
        string title,
        Func<HostingerDeployStepResult> action,
        bool silent = false)
    {
        IsHostingerDeployRunning = true;
        AppendHostingerDeployLog("--- " + title + " ---");
        try
        {
            var result = await Task.Run(action);
            if (!string.IsNullOrWhiteSpace(result.Log))
            {
                AppendHostingerDeployLog(result.Log);
            }
            if (!string.IsNullOrWhiteSpace(result.Message))
            {
                AppendHostingerDeployLog(result.Message);
            }

            // The status shows only the first line of the message; "Upload ok\nfiles: 12" shows
            // "Upload ok".
            HostingerDeployStatus = result.Message.Split('\n')[0];
            // Raised after each step so the view reads the key flag again.
            OnPropertyChanged(nameof(HostingerHasSshKey));

            if (!result.Success && !silent)
            {
                MessageBox.Show(result.Message, "Hostinger Deploy", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            AppDiagnostics.Log("DEPLOY", title + ": " + (result.Success ? "OK" : "Fehler"));
        }
        catch (Exception ex)
        {
            HostingerDeployStatus = ex.Message;
            AppDiagnostics.LogException("DEPLOY", ex, title);
            if (!silent)
            {
                MessageBox.Show(ex.Message, "Hostinger Deploy", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        finally
        {
            IsHostingerDeployRunning = false;
        }
    }

    /// <summary>
    /// Appends with a newline separator and trims trailing whitespace; blank text is dropped, so an
    /// empty log never starts with a blank line.
    /// </summary>
    private void AppendHostingerDeployLog(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        HostingerDeployLog = string.IsNullOrWhiteSpace(HostingerDeployLog)
            ? text.TrimEnd()
            : HostingerDeployLog + Environment.NewLine + text.TrimEnd();
    }
}
