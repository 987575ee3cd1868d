/*
 * Connects the YouTube transcript archive, text-to-speech, and the archive, project and
 * instruction detail panels to the main window's bindable properties. Transcripts flow from the
 * clipboard or a transcription run into the archive, and from there into board tasks that are
 * saved or dispatched to an agent. The text-to-speech part writes WAV files into one output folder
 * and loads the newest file into the player. The refresh methods rebuild observable collections
 * from `_board` or from services and then restore the previous selection by id, so they must run
 * before the matching detail update reads that selection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using GalriVo.Models;
using GalriVo.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GalriVo.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        public bool TryAssignTranscriptToBoard(YouTubeTranscriptArchiveEntry entry, string body, TranscriptDispatchOptions options, out string message, out string? taskId)
        {
            taskId = "";
            try
            {
                // Runs before anything on the board is touched; the catch at the end turns a
                // `BoardStore.StorageBlockedException` into a false result plus a storage hint.
                EnsureWritableBoard();
                taskId = "";

                AgentTask? task;
                // For an existing task, the id must be set, must exist on the board, and the task
                // must be neither Done nor Archived. Each failure returns false with a German
                // message and leaves the board unchanged.
                if (options.Target == TranscriptDispatchTarget.ExistingTask)
                {
                    if (string.IsNullOrWhiteSpace(options.ExistingTaskId))
                    {
                        message = "Keine Aufgabe gewählt.";
                        return false;
                    }

                    task = _board.Tasks.FirstOrDefault(t => t.Id == options.ExistingTaskId);
                    if (task == null)
                    {
                        message = "Aufgabe nicht gefunden.";
                        return false;
                    }

                    if (task.Status is BoardStatuses.Done or BoardStatuses.Archived)
                    {
                        message = "Erledigte Aufgaben können kein Transkript mehr erhalten.";
                        return false;
                    }
                }
                else
                {
                    // A new task is added to the board before the attachment file is written, so
                    // it is part of `_board` for every later step.
                    task = CreateTranscriptBoardTask(entry, options);
                    _board.Tasks.Add(task);
                }

                // Writes the transcript body to a file; the returned path is referenced in the
                // description and handed to the prompt builder.
                var attachmentPath = YouTubeTranscriptAgentPromptBuilder.SaveTranscriptAttachmentFile(entry, body);
                task.Log.Add($"{DateTime.Now:yyyy-MM-dd HH:mm} Transkript „{entry.Title}“ angehängt");
                task.UpdatedUtc = DateTime.UtcNow;

                // A new task gets the instruction, the transcript title with its source label, and
                // the file path as its whole description. An existing task gets the attachment
                // block appended only if the path is not already in the text. A blank description
                // is replaced instead of getting leading blank lines.
                if (options.Target == TranscriptDispatchTarget.NewTask)
                    task.Description = $"{options.Instruction.Trim()}{Environment.NewLine}{Environment.NewLine}Transkript: {entry.Title.Trim()} ({YouTubeTranscriptSources.DisplayLabel(entry.Source, entry.Model)}){Environment.NewLine}Datei: {attachmentPath}";
                else if (!task.Description.Contains(attachmentPath, StringComparison.Ordinal))
                    task.Description = string.IsNullOrWhiteSpace(task.Description)
                        ? $"Transkript angehängt: {entry.Title.Trim()}{Environment.NewLine}Datei: {attachmentPath}"
                        : $"{task.Description.TrimEnd()}{Environment.NewLine}{Environment.NewLine}Transkript angehängt: {entry.Title.Trim()}{Environment.NewLine}Datei: {attachmentPath}";

                // The id is set before the dispatch branches, so the caller receives it even when
                // the method later returns false for an active worker or a failed dispatch.
                taskId = task.Id;

                // Without immediate dispatch, the board is saved here and the task waits for a
                // manual send from the board.
                if (!options.DispatchNow)
                {
                    BoardStore.SaveBoard(_board);
                    message = options.Target == TranscriptDispatchTarget.NewTask
                        ? $"Neue Aufgabe „{task.Title}“ mit Transkript angelegt — später im Board „An Cursor“ senden."
                        : $"Transkript an „{task.Title}“ angehängt — im Board „An Cursor“ senden, wenn bereit.";
                    return true;
                }

                // A task already running in a worker is not dispatched again, but the attachment
                // and log changes are still saved, so the result is false with the changes kept.
                if (DispatchWorkersService.IsTaskActive(task.Id))
                {
                    message = $"Aufgabe „{task.Title}“ läuft bereits in einem Worker.";
                    BoardStore.SaveBoard(_board);
                    return false;
                }

                var agentPrompt = YouTubeTranscriptAgentPromptBuilder.BuildDispatchPrompt(task, entry, body, options.Instruction, attachmentPath);
                // On failure, `message` holds the dispatch service's own text, which is logged and
                // returned as is. On success it is prefixed with a summary below.
                if (!AgentDispatchService.DispatchTask(_board, task, out message, agentPrompt))
                {
                    AppDiagnostics.Log("DISPATCH", $"Transkript-Dispatch fehlgeschlagen · {task.Id}: {message}");
                    return false;
                }

                message = options.Target == TranscriptDispatchTarget.NewTask
                    ? $"Neue Aufgabe „{task.Title}“ angelegt und an Cursor gesendet. {message}"
                    : $"Transkript an „{task.Title}“ — Dispatch gestartet. {message}";
                return true;
            }
            catch (BoardStore.StorageBlockedException ex)
            {
                message = ex.Message;
                ShowBoardStorageHint(ex);
                return false;
            }
        }

        /// <summary>
        /// Ids are the UTC date plus the slug of the title. If base id B is taken,
        /// BoardStore.FreeTaskId tries B-2, then B-3, and so on until one is free. The log line
        /// uses local time.
        /// </summary>
        private AgentTask CreateTranscriptBoardTask(YouTubeTranscriptArchiveEntry entry, TranscriptDispatchOptions options)
        {
            // One UTC timestamp feeds the id prefix and both created and updated times, so they
            // match exactly. Priority is forced into 1..9, so 0 becomes 1 and 12 becomes 9.
            var now = DateTime.UtcNow;
            return new AgentTask
            {
                Id = BoardStore.FreeTaskId(_board, $"{now:yyyy-MM-dd}-{Slugify(options.NewTitle)}"),
                Project = options.NewProject,
                Title = options.NewTitle.Trim(),
                Description = "",
                DoneWhen = options.NewDoneWhen.Trim(),
                Status = BoardStatuses.Inbox,
                Priority = Math.Clamp(options.NewPriority, 1, 9),
                CreatedUtc = now,
                UpdatedUtc = now,
                Log = new List<string>
                {
                    $"{DateTime.Now:yyyy-MM-dd HH:mm} Aus Transkript-Archiv angelegt: {entry.Title}"
                }
            };
        }

        /// <summary>
        /// Returns true only with a selected item and a non-blank body. A null body from the
        /// archive counts as empty. When the body is missing, `item` is still set but the method
        /// returns false after a warning box.
        /// </summary>
        private bool TryGetSelectedYouTubeTranscriptBody(out YouTubeTranscriptArchiveItemViewModel? item, out string body)
        {
            body = "";
            item = null;
            if (SelectedYouTubeTranscriptArchiveItem == null)
            {
                MessageBox.Show("Bitte einen Eintrag aus dem Archiv wählen.", "YouTube-Transkript", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            item = SelectedYouTubeTranscriptArchiveItem;
            body = YouTubeTranscriptArchiveService.ReadBody(item.Entry) ?? "";
            if (string.IsNullOrWhiteSpace(body))
            {
                MessageBox.Show("Transkripttext nicht gefunden.", "YouTube-Transkript", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Asks for confirmation first. The list and status are refreshed only when the archive
        /// service reports a successful delete; otherwise nothing visible changes.
        /// </summary>
        [RelayCommand]
        private void DeleteYouTubeTranscriptArchiveEntry()
        {
            var item = SelectedYouTubeTranscriptArchiveItem;
            if (item == null)
                return;

            if (MessageBox.Show($"Eintrag „{item.Title}“ aus dem Archiv löschen?", "YouTube-Transkript",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            if (YouTubeTranscriptArchiveService.Delete(item.Id))
            {
                RefreshYouTubeTranscriptArchiveList();
                YouTubeTranscriptArchiveStatus = "Eintrag gelöscht.";
                AppDiagnostics.Log("TRANSCRIPT", $"Archiv gelöscht: {item.Id}");
            }
        }

        /// <summary>
        /// The folder is created first so the shell has an existing path to open; `UseShellExecute`
        /// lets the shell open it in the default file manager.
        /// </summary>
        [RelayCommand]
        private void OpenYouTubeTranscriptArchiveFolder()
        {
            var folder = YouTubeTranscriptArchiveService.ArchiveRoot;
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
        }

        /// <summary>
        /// Rebuilds the list from scratch on every call. A count message replaces the status only
        /// when the status is blank or still shows the empty-archive hint. For example, "Manuell
        /// gespeichert (…)" stays, but "Archiv leer …" becomes "3 gespeicherte Transkript(e)." once
        /// three entries exist.
        /// </summary>
        private void RefreshYouTubeTranscriptArchiveList()
        {
            YouTubeTranscriptArchive.Clear();
            foreach (var entry in YouTubeTranscriptArchiveService.LoadEntries())
                YouTubeTranscriptArchive.Add(new YouTubeTranscriptArchiveItemViewModel(entry));

            if (YouTubeTranscriptArchive.Count == 0)
                YouTubeTranscriptArchiveStatus = "Archiv leer — nach Transkription oder per „Speichern“.";
            else if (string.IsNullOrWhiteSpace(YouTubeTranscriptArchiveStatus)
                     || YouTubeTranscriptArchiveStatus.StartsWith("Archiv leer", StringComparison.Ordinal))
                YouTubeTranscriptArchiveStatus = $"{YouTubeTranscriptArchive.Count} gespeicherte Transkript(e).";
        }

        /// <summary>
        /// The cleaned text is placed in the preview before the title is derived, so a blank title
        /// comes from the first line of the pasted text (no source file is passed).
        /// </summary>
        [RelayCommand]
        private void PasteYouTubeTranscriptFromClipboard()
        {
            if (!Clipboard.ContainsText())
            {
                MessageBox.Show("Zwischenablage enthält keinen Text.", "YouTube-Transkript", MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var raw = Clipboard.GetText();
            YouTubeTranscriptPreview = YouTubeTranscriptTextHelper.CleanYouTubePaste(raw);
            YouTubeTranscriptSourceKind = "youtube";
            if (string.IsNullOrWhiteSpace(YouTubeTranscriptSaveTitle))
                YouTubeTranscriptSaveTitle = DeriveTranscriptTitle(null);
            YouTubeTranscriptStatus = "Text eingefügt — prüfen und „Im Archiv speichern“ klicken.";
        }

        /// <summary>
        /// A blank body does nothing. Automatic saves are always tagged "whisper", and a "youtube"
        /// source always gets the model "original" instead of the selected model. Language falls
        /// back to "de". The list is refreshed before the status is set, so the saved-message wins
        /// over the refresh's count text.
        /// </summary>
        private void SaveTranscriptToArchive(string body, string? sourceFilePath, bool auto)
        {
            if (string.IsNullOrWhiteSpace(body))
                return;

            var title = string.IsNullOrWhiteSpace(YouTubeTranscriptSaveTitle)
                ? DeriveTranscriptTitle(sourceFilePath)
                : YouTubeTranscriptSaveTitle.Trim();
            var lang = string.IsNullOrWhiteSpace(YouTubeTranscriptLanguage) ? "de" : YouTubeTranscriptLanguage.Trim();
            var source = auto ? "whisper" : YouTubeTranscriptSourceKind;
            var model = source == "youtube" ? "original" : YouTubeTranscriptModel;

            YouTubeTranscriptArchiveService.Save(title, YouTubeTranscriptUrl.Trim(), lang, source, model, body, sourceFilePath);
            RefreshYouTubeTranscriptArchiveList();

            var sourceLabel = YouTubeTranscriptSources.DisplayLabel(source, model);
            YouTubeTranscriptArchiveStatus = auto ? $"Im Archiv gespeichert ({sourceLabel})." : $"Manuell gespeichert ({sourceLabel}).";
        }

        /// <summary>
        /// Order of preference: file name without extension (for example "talk.mp3" gives "talk"),
        /// then the first non-empty preview line, then a fixed fallback. A 100-character first line
        /// is cut to its first 80 characters plus "…", giving 81 characters.
        /// </summary>
        private string DeriveTranscriptTitle(string? sourceFilePath)
        {
            if (!string.IsNullOrWhiteSpace(sourceFilePath))
            {
                var stem = Path.GetFileNameWithoutExtension(sourceFilePath);
                if (!string.IsNullOrWhiteSpace(stem))
                    return stem;
            }

            var first = YouTubeTranscriptPreview.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault()?.Trim();
            if (!string.IsNullOrWhiteSpace(first))
                return first.Length <= 80 ? first : first[..80] + "…";

            return "YouTube-Transkript";
        }

        /// <summary>
        /// Blank lines are dropped. The append runs through `Dispatcher.Invoke`, so callers on
        /// background threads wait until the UI thread has applied it.
        /// </summary>
        private void AppendYouTubeTranscriptLog(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
                return;

            Application.Current.Dispatcher.Invoke(() =>
            {
                YouTubeTranscriptLog += line + Environment.NewLine;
                // Lines marked with ">> " after any leading spaces become the status, with all
                // leading '>' removed. For example, "  >> step 2" shows "step 2".
                if (line.TrimStart().StartsWith(">> ", StringComparison.Ordinal))
                    YouTubeTranscriptStatus = line.Trim().TrimStart('>').Trim();
            });
        }

        /// <summary>
        /// The output folder must exist before `GetFiles` is called on it below. The voice is
        /// chosen only when none is selected: a German voice first, then the first installed voice,
        /// or null when none are installed.
        /// </summary>
        private void RefreshTextToSpeechPanel()
        {
            Directory.CreateDirectory(TextToSpeechService.OutputDirectory);

            var voices = TextToSpeechService.GetInstalledVoices();
            TextToSpeechVoices.Clear();
            foreach (var v in voices)
                TextToSpeechVoices.Add(v);

            if (string.IsNullOrWhiteSpace(SelectedTextToSpeechVoice))
            {
                SelectedTextToSpeechVoice = TextToSpeechService.PickDefaultGermanVoice(voices)?.VoiceName
                    ?? voices.FirstOrDefault()?.VoiceName;
            }

            // While a synthesis is running, an existing info text is left alone so progress or
            // result details are not overwritten.
            if (string.IsNullOrWhiteSpace(TextToSpeechFileInfo) || !IsTextToSpeechRunning)
            {
                var count = voices.Count;
                TextToSpeechFileInfo = $"Ausgabe: {TextToSpeechService.OutputDirectory}{Environment.NewLine}Installierte Stimmen: {count}"
                    + (count == 0 ? " — unter Windows Einstellungen → Zeit & Sprache → Sprache Stimmen hinzufügen." : "");
            }

            // When the remembered output is missing or gone, the most recently written WAV in the
            // output folder is used. That may be null when the folder holds none, and the player
            // is loaded with that value either way.
            if (string.IsNullOrWhiteSpace(TextToSpeechLastOutputPath) || !File.Exists(TextToSpeechLastOutputPath))
            {
                TextToSpeechLastOutputPath = new DirectoryInfo(TextToSpeechService.OutputDirectory)
                    .GetFiles("*.wav")
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .FirstOrDefault()?.FullName;
            }

            TextToSpeechPlayer.Load(TextToSpeechLastOutputPath);
        }

        /// <summary>
        /// Used as the command's CanExecute, so the button is meant to be blocked while
        /// `IsTextToSpeechRunning` is true.
        /// </summary>
        private bool CanRunTextToSpeech() => !IsTextToSpeechRunning;

        [RelayCommand(CanExecute = nameof(CanRunTextToSpeech))]
        private async Task RunTextToSpeechAsync()
        {
            // Empty input and a system without installed voices are rejected before any state
            // changes, so no token source is created for them.
            if (string.IsNullOrWhiteSpace(TextToSpeechInput))
            {
                MessageBox.Show("Bitte Text zum Vorlesen eingeben.", "Text zu Sprache", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (TextToSpeechService.GetInstalledVoices().Count == 0)
            {
                MessageBox.Show(
                    "Keine Windows-Sprachstimme gefunden.\n\nEinstellungen → Zeit & Sprache → Sprache → Stimme hinzufügen.",
                    "Text zu Sprache",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Any earlier token source is cancelled and disposed before a new one replaces it, so
            // only the newest run holds a live token.
            _textToSpeechCts?.Cancel();
            _textToSpeechCts?.Dispose();
            _textToSpeechCts = new CancellationTokenSource();

            IsTextToSpeechRunning = true;
            TextToSpeechStatus = "Sprache wird erzeugt …";

            try
            {
                var result = await TextToSpeechService.SynthesizeToWavAsync(
                    TextToSpeechInput,
                    SelectedTextToSpeechVoice,
                    TextToSpeechRate,
                    _textToSpeechCts.Token);

                // A cancelled run only updates the status; the info text and last output path keep
                // their previous values. The early returns still pass through the finally block.
                if (result.WasCancelled)
                {
                    TextToSpeechStatus = "Abgebrochen.";
                    return;
                }

                if (!result.Ok)
                {
                    TextToSpeechStatus = "Fehler.";
                    TextToSpeechFileInfo = result.ErrorMessage ?? "Unbekannter Fehler.";
                    MessageBox.Show($"Sprachausgabe fehlgeschlagen:\n{result.ErrorMessage}", "Text zu Sprache", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                TextToSpeechLastOutputPath = result.OutputPath;
                TextToSpeechPlayer.Load(result.OutputPath);
                // Bytes are shown in kilobytes with no decimals: 51,200 bytes become 50 KB, and
                // 1,500 bytes become 1.46, which is rounded by "N0" to 1.
                var kilobytes = result.FileBytes / 1024.0;
                TextToSpeechStatus = "Fertig — unten direkt abspielbar.";
                TextToSpeechFileInfo = $"WAV: {result.OutputPath} ({kilobytes:N0} KB)";
                AppDiagnostics.Log("TTS", $"Text zu Sprache: {result.OutputPath}");
            }
            catch (Exception ex)
            {
                TextToSpeechStatus = "Fehler.";
                AppDiagnostics.LogException("TTS", ex, "RunTextToSpeechAsync");
                MessageBox.Show($"Sprachausgabe fehlgeschlagen:\n{ex.Message}", "Text zu Sprache", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on every exit path, including cancellation and exceptions, so the running
                // flag is always cleared and the token source released.
                IsTextToSpeechRunning = false;
                _textToSpeechCts?.Dispose();
                _textToSpeechCts = null;
            }
        }

        /// <summary>
        /// Keeps at most one reader window: a second call brings the open one to the front. The
        /// Closed handler clears the field, so the next call creates a fresh window, which receives
        /// `TextToSpeechInput` as it is at that moment.
        /// </summary>
        [RelayCommand]
        private void OpenTextReaderWindow()
        {
            if (_textReaderWindow != null)
            {
                _textReaderWindow.Activate();
                _textReaderWindow.Focus();
                return;
            }

            AppDiagnostics.Log("TTS", "Vorlese-Fenster geöffnet");
            _textReaderWindow = new Views.TextReaderWindow(TextToSpeechInput)
            {
                Owner = Application.Current.MainWindow
            };
            _textReaderWindow.Closed += (_, _) => _textReaderWindow = null;
            _textReaderWindow.Show();
        }

        [RelayCommand]
        private void LoadTextToSpeechVideoScript()
        {
            // Replaces the whole input with the script narration rather than appending to it.
            TextToSpeechInput = TextToSpeechService.LoadVideoItScriptNarration();
            TextToSpeechStatus = "IT-Video-Skript geladen.";
        }

        [RelayCommand]
        private void OpenTextToSpeechFolder()
        {
            // As with the archive folder, the directory is created first so the shell can open it
            // even before any audio has been written.
            var dir = TextToSpeechService.OutputDirectory;
            Directory.CreateDirectory(dir);
            Process.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true });
        }

        /// <summary>
        /// Reads the first 16 characters, which is exactly the length of the "yyyy-MM-dd HH:mm"
        /// prefix used for task log lines. Shorter lines fail without parsing, and the result uses
        /// the culture-dependent `DateTime.TryParse`.
        /// </summary>
        private static bool TryParseLogTimestamp(string line, out DateTime ts)
        {
            ts = default;
            if (line.Length < 16)
                return false;
            return DateTime.TryParse(line[..16], out ts);
        }

        /// <summary>
        /// A null card clears all four fields so no text from the previous selection remains. A
        /// blank result is shown as "—", and log lines are joined one per line.
        /// </summary>
        private void UpdateArchiveDetail(TaskCardViewModel? card)
        {
            if (card == null)
            {
                ArchiveDetailTitle = "";
                ArchiveDetailMeta = "";
                ArchiveDetailResult = "";
                ArchiveDetailLog = "";
                return;
            }

            ArchiveDetailTitle = card.Task.Title;
            ArchiveDetailMeta = $"{card.Task.Project} · archiviert · P{card.Task.Priority}";
            ArchiveDetailResult = string.IsNullOrWhiteSpace(card.Task.Result) ? "—" : card.Task.Result;
            ArchiveDetailLog = string.Join(Environment.NewLine, card.Task.Log);
        }

        /// <summary>
        /// The selection is remembered by id and looked up again in the rebuilt list; it becomes
        /// null if that project no longer exists. Projects never edited sort last because a null
        /// time counts as `DateTime.MinValue`.
        /// </summary>
        private void RefreshProjects()
        {
            var selectedId = SelectedProjectCard?.Id;
            ProjectCards.Clear();

            foreach (var p in _board.Projects.OrderByDescending(p => p.LastEditedUtc ?? DateTime.MinValue))
                ProjectCards.Add(new ProjectCardViewModel(p));

            SelectedProjectCard = selectedId == null ? null : ProjectCards.FirstOrDefault(c => c.Id == selectedId);
        }

        private async Task RefreshProjectMetadataAsync()
        {
            // Scans run at most once every five minutes. The timestamp is set before the await, so
            // calls during a running scan also return early.
            if (DateTime.UtcNow - _lastProjectScanUtc < TimeSpan.FromMinutes(5))
                return;

            _lastProjectScanUtc = DateTime.UtcNow;
            // Each scan takes a new version number. If a later scan has bumped the counter by the
            // time this one finishes, these results are discarded.
            var scanVersion = Interlocked.Increment(ref _projectScanVersion);
            // Only id and folder path are copied into new overview objects, so the background scan
            // does not read the board's project objects.
            var projects = _board.Projects.Select(project => new ProjectOverview
            {
                Id = project.Id,
                FolderPath = project.FolderPath
            }).ToArray();

            try
            {
                var results = await Task.Run(() => ProjectScanner.ScanLastEdited(projects));
                if (scanVersion != _projectScanVersion)
                    return;

                // Results are matched to projects by id, ignoring case. Projects without a result
                // or without a last-edited time keep their stored values.
                var byId = results.ToDictionary(result => result.ProjectId, StringComparer.OrdinalIgnoreCase);
                foreach (var project in _board.Projects)
                {
                    if (!byId.TryGetValue(project.Id, out var result))
                        continue;
                    if (!result.LastEditedUtc.HasValue)
                        continue;
                    project.LastEditedUtc = result.LastEditedUtc;
                    project.LastEditedFile = result.LastEditedFile;
                }

                RefreshProjects();
                AppDiagnostics.Log("PROJECTS", $"Projekt-Metadaten im Hintergrund aktualisiert · {results.Count} Projekte");
            }
            catch (Exception ex)
            {
                // Resetting the timestamp lifts the five-minute wait, so the next call scans again
                // right away after a failure.
                _lastProjectScanUtc = default;
                AppDiagnostics.LogException("PROJECTS", ex, "Projekt-Metadaten konnten nicht aktualisiert werden");
            }
        }

        /// <summary>
        /// The completion part of the meta line appears only when a percentage is set. Without
        /// notes, the notes field shows just the folder (or nothing when there is no folder). With
        /// notes, the folder line is always appended, using "—" when it is missing.
        /// </summary>
        private void UpdateProjectDetail(ProjectCardViewModel? card)
        {
            if (card == null)
            {
                ProjectDetailName = "";
                ProjectDetailMeta = "";
                ProjectDetailDescription = "";
                ProjectDetailFeatures = "";
                ProjectDetailLastWorked = "";
                ProjectDetailLastEdited = "";
                ProjectDetailNotes = "";
                return;
            }

            var p = card.Project;
            ProjectDetailName = p.Name;
            var pct = p.CompletionPercent.HasValue ? $"{p.CompletionPercent} % fertig · " : "";
            ProjectDetailMeta = $"{pct}Status: {p.Status} · ID: {p.Id}";
            ProjectDetailDescription = p.ShortDescription;
            ProjectDetailFeatures = p.Features.Count == 0
                ? "—"
                : string.Join(Environment.NewLine, p.Features.Select(f => $"• {f}"));
            ProjectDetailLastWorked = string.IsNullOrWhiteSpace(p.LastWorkedOn) ? "—" : p.LastWorkedOn!;
            ProjectDetailLastEdited = card.LastEditedLine;
            ProjectDetailNotes = string.IsNullOrWhiteSpace(p.Notes)
                ? (string.IsNullOrWhiteSpace(p.FolderPath) ? "" : $"Ordner: {p.FolderPath}")
                : $"{p.Notes}\n\nOrdner: {p.FolderPath ?? "—"}";
        }

        /// <summary>
        /// A storage hint, when present, replaces the whole summary; otherwise it shows project and
        /// task counts with a singular form for exactly one project.
        /// </summary>
        private void UpdateSummary()
        {
            SummaryText = _boardStorageHint ?? $"{_board.Projects.Count} {(_board.Projects.Count == 1 ? "Projekt" : "Projekte")} · {_board.Tasks.Count} Board-Aufgaben";
        }

        /// <summary>
        /// Every scanned instruction that is not General scope goes to the project list. The
        /// previous selection is restored by id across both lists, and the summary and system
        /// status are updated afterwards because they depend on the new counts.
        /// </summary>
        private void RefreshInstructions()
        {
            var selectedId = SelectedInstruction?.Id;

            GeneralInstructions.Clear();
            ProjectInstructions.Clear();

            var all = InstructionCatalogService.ScanAll();
            foreach (var item in all)
            {
                var card = new InstructionCardViewModel(item);
                if (item.Scope == InstructionScope.General)
                    GeneralInstructions.Add(card);
                else
                    ProjectInstructions.Add(card);
            }

            InstructionsSummary = $"{GeneralInstructions.Count} allgemein · {ProjectInstructions.Count} projektspezifisch — "
                + "User Rules, Workspace-Rules, Projekt-Rules, hooks.json";

            SelectedInstruction = selectedId == null
                ? null
                : FindInstructionCard(selectedId);

            // The subtitle is only replaced while the skills page is showing, so other pages keep
            // their own subtitle.
            if (IsSkillsPage)
                PageSubtitle = InstructionsSummary;

            UpdateSummary();
            UpdateSystemStatus();
        }

        private void UpdateInstructionDetail(InstructionCardViewModel? card)
        {
            if (card == null)
            {
                InstructionDetailTitle = "";
                InstructionDetailMeta = "";
                InstructionDetailPath = "";
                InstructionEditorContent = "";
                return;
            }

            var item = card.Instruction;
            InstructionDetailTitle = card.Title;
            // Each optional part is added only when present: alwaysApply, a project id, and the
            // change time converted from UTC to local time.
            InstructionDetailMeta = $"{item.ScopeLabel} · {item.KindLabel}"
                + (item.AlwaysApply ? " · alwaysApply" : "")
                + (string.IsNullOrWhiteSpace(item.ProjectId) ? "" : $" · Projekt: {item.ProjectId}")
                + (item.LastModifiedUtc == null ? "" : $" · geändert {item.LastModifiedUtc.Value.ToLocalTime():yyyy-MM-dd HH:mm}");
            InstructionDetailPath = item.FilePath;
            InstructionEditorContent = item.Content;
        }

        /// <summary>
        /// General instructions are searched first, so if both lists hold the same id, the general
        /// card is returned.
        /// </summary>
        private InstructionCardViewModel? FindInstructionCard(string id) =>
            GeneralInstructions.Concat(ProjectInstructions).FirstOrDefault(c => c.Id == id);
    }
}
