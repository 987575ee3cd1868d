/*
 * Runs and manages YouTube transcriptions from the main view model: a Python script started
 * through YouTubeTranscriptService, an archive of saved transcripts, and hand-off of a selected
 * transcript to the clipboard, the prompt chat or a board task. RunYouTubeTranscriptAsync owns one
 * cancellation token source that CancelYouTubeTranscript triggers, and the running flag decides
 * which of the two commands may execute. A successful run is archived automatically, and the
 * archive commands read entries back into the preview, URL, language and model fields. The three
 * hand-off commands all go through TryGetSelectedYouTubeTranscriptBody and return quietly when it
 * yields nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using GalriVo.Models;
using GalriVo.Services;

namespace GalriVo.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Creates the output folder, migrates and seeds archive entries before refreshing the archive
    /// list, then builds a file-info text from output folder, script path and setup hint. The text
    /// replaces the current one whenever no run is active; during a run it is written only if the
    /// field is blank, so live run info is kept.
    /// </summary>
    private void RefreshYouTubeTranscriptPanel()
    {
        Directory.CreateDirectory(YouTubeTranscriptService.OutputDirectory);
        YouTubeTranscriptArchiveService.MigrateLegacyEntries();
        YouTubeTranscriptArchiveService.EnsureSeedFromDiskIfEmpty();
        RefreshYouTubeTranscriptArchiveList();

        var script = YouTubeTranscriptService.ResolveScriptPath();
        var requirementsPath = YouTubeTranscriptService.ResolveRequirementsPath();
        var scriptHint = script is null
            ? "Script: nicht gefunden"
            : $"Script: {script}";
        var setupHint = requirementsPath is null
            ? "Setup: pip install -r requirements.txt (Ordner tools\\transskript)"
            : $"Setup: pip install -r \"{requirementsPath}\"";

        if (string.IsNullOrWhiteSpace(YouTubeTranscriptFileInfo) || !IsYouTubeTranscriptRunning)
            YouTubeTranscriptFileInfo = $"Ausgabe: {YouTubeTranscriptService.OutputDirectory}{Environment.NewLine}{scriptHint}{Environment.NewLine}{setupHint}";
    }

    /// <summary>
    /// The two guards are complementary: at any moment exactly one of run and cancel is allowed.
    /// </summary>
    private bool CanRunYouTubeTranscript() => !IsYouTubeTranscriptRunning;

    private bool CanCancelYouTubeTranscript() => IsYouTubeTranscriptRunning;

    [RelayCommand(CanExecute = nameof(CanRunYouTubeTranscript))]
    private async Task RunYouTubeTranscriptAsync()
    {
        // URL and script are both checked before any state changes, so a refused start keeps the
        // previous log and preview.
        if (!YouTubeTranscriptService.IsValidYouTubeUrl(YouTubeTranscriptUrl))
        {
            MessageBox.Show("Bitte eine gültige YouTube-URL eingeben.", "YouTube-Transkript",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (YouTubeTranscriptService.ResolveScriptPath() is null)
        {
            MessageBox.Show(
                "Das Python-Script wurde nicht gefunden.\n\nErwartet unter:\n" + Path.Combine(AppDiagnostics.AppRootDirectory, "tools", "transskript") + "\noder D:\\Projekte\\transskript",
                "YouTube-Transkript",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return;
        }

        // A leftover source from an earlier run is cancelled and disposed before a fresh one is
        // created. The finally block disposes and clears the new one again.
        _youtubeTranscriptCts?.Cancel();
        _youtubeTranscriptCts?.Dispose();
        _youtubeTranscriptCts = new CancellationTokenSource();

        IsYouTubeTranscriptRunning = true;
        YouTubeTranscriptStatus = "Transkription läuft …";
        YouTubeTranscriptLog = "";
        YouTubeTranscriptPreview = "";

        // A blank language is passed as null instead of an empty or whitespace string; other
        // values are trimmed.
        var language = string.IsNullOrWhiteSpace(YouTubeTranscriptLanguage)
            ? null
            : YouTubeTranscriptLanguage.Trim();

        try
        {
            // AppendYouTubeTranscriptLog is handed in as a callback, so the service can append to
            // the log field while the run is awaited.
            var result = await YouTubeTranscriptService.RunAsync(
                YouTubeTranscriptUrl,
                language,
                YouTubeTranscriptModel,
                AppendYouTubeTranscriptLog,
                _youtubeTranscriptCts.Token);

            // Cancellation arrives as a result flag and is checked before the error flag. It shows
            // no message box.
            if (result.WasCancelled)
            {
                YouTubeTranscriptStatus = "Abgebrochen.";
                YouTubeTranscriptFileInfo = "Vorgang wurde manuell abgebrochen.";
                AppDiagnostics.Log("TRANSCRIPT", "YouTube-Transkript abgebrochen");
                return;
            }

            if (!result.Ok)
            {
                YouTubeTranscriptStatus = "Fehler.";
                YouTubeTranscriptFileInfo = result.ErrorMessage;
                MessageBox.Show("Transkription fehlgeschlagen.\n\nPrüfe:\n- Python\n- pip install -r requirements.txt\n- FFmpeg\n\nDetails:\n" + result.ErrorMessage,
                    "YouTube-Transkript",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                AppDiagnostics.Log("TRANSCRIPT", "YouTube-Transkript fehlgeschlagen");
                return;
            }

            // Only a successful run fills the preview. The source kind becomes whisper, and the
            // transcript is archived with its file path and auto set to true.
            YouTubeTranscriptPreview = result.Preview;
            YouTubeTranscriptStatus = "Fertig.";
            YouTubeTranscriptFileInfo = $"Transkript: {result.TranscriptPath}";
            YouTubeTranscriptSourceKind = "whisper";
            SaveTranscriptToArchive(result.Preview, result.TranscriptPath, auto: true);
            AppDiagnostics.Log("TRANSCRIPT", $"YouTube-Transkript fertig: {result.TranscriptPath}");
        }
        catch (Exception ex)
        {
            YouTubeTranscriptStatus = "Fehler.";
            // Unexpected exceptions go to the log field, the diagnostics log and a message box.
            AppendYouTubeTranscriptLog(ex.Message);
            AppDiagnostics.LogException("TRANSCRIPT", ex, nameof(RunYouTubeTranscriptAsync));
            MessageBox.Show("Transkription fehlgeschlagen:\n" + ex.Message,
                "YouTube-Transkript",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // Runs after every outcome, including cancellation, so the cancel command is disabled
            // again and the token source is not reused.
            IsYouTubeTranscriptRunning = false;
            _youtubeTranscriptCts?.Dispose();
            _youtubeTranscriptCts = null;
        }
    }

    [RelayCommand(CanExecute = nameof(CanCancelYouTubeTranscript))]
    private void CancelYouTubeTranscript()
    {
        // This only requests cancellation. The running flag, final status and disposal are handled
        // by RunYouTubeTranscriptAsync once the service returns.
        YouTubeTranscriptStatus = "Abbrechen …";
        AppendYouTubeTranscriptLog(">> Abbrechen angefordert.");
        _youtubeTranscriptCts?.Cancel();
    }

    [RelayCommand]
    private void OpenYouTubeTranscriptFolder()
    {
        var dir = YouTubeTranscriptService.OutputDirectory;
        // The folder is created first so the shell has an existing directory to open.
        // UseShellExecute hands the folder path to the shell instead of starting it as a program.
        Directory.CreateDirectory(dir);
        Process.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true });
    }

    [RelayCommand]
    private void OpenYouTubeTranscriptScriptFolder()
    {
        var script = YouTubeTranscriptService.ResolveScriptPath();
        if (script is null)
        {
            MessageBox.Show("Script-Ordner nicht gefunden.", "YouTube-Transkript",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // GetDirectoryName can return null, for example for a root path. A blank or missing folder
        // ends the command silently, unlike a missing script.
        var dir = Path.GetDirectoryName(script);
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
            return;

        Process.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true });
    }

    [RelayCommand]
    private void SaveYouTubeTranscriptToArchive()
    {
        // A manual save stores whatever the preview holds, including pasted text, with no source
        // file path and auto set to false.
        if (string.IsNullOrWhiteSpace(YouTubeTranscriptPreview))
        {
            MessageBox.Show(
                "Das große Textfeld oben ist leer.\n\nTranskript einfügen (Strg+V) oder „Aus Zwischenablage einfügen“ nutzen.",
                "YouTube-Transkript",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        SaveTranscriptToArchive(YouTubeTranscriptPreview, sourceFilePath: null, auto: false);
    }

    [RelayCommand]
    private void LoadYouTubeTranscriptFromArchive()
    {
        var item = SelectedYouTubeTranscriptArchiveItem;
        if (item is null)
        {
            MessageBox.Show("Bitte einen Eintrag aus dem Archiv wählen.", "YouTube-Transkript",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Stored fields overwrite the current inputs only when non-blank, so an entry without URL
        // or language keeps the current values. Any source other than "youtube" is treated as
        // whisper, and the model is taken only from whisper entries.
        var text = YouTubeTranscriptArchiveService.ReadBody(item.Entry);
        if (string.IsNullOrWhiteSpace(text))
        {
            MessageBox.Show("Transkripttext nicht gefunden.", "YouTube-Transkript",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        YouTubeTranscriptPreview = text;
        if (!string.IsNullOrWhiteSpace(item.Url))
            YouTubeTranscriptUrl = item.Url;
        if (!string.IsNullOrWhiteSpace(item.Language))
            YouTubeTranscriptLanguage = item.Language;
        YouTubeTranscriptSourceKind = item.Source == "youtube" ? "youtube" : "whisper";
        if (item.Source == "whisper" && !string.IsNullOrWhiteSpace(item.Model))
            YouTubeTranscriptModel = item.Model!;
        YouTubeTranscriptSaveTitle = item.Title;
        YouTubeTranscriptStatus = "Archiv geladen.";
        YouTubeTranscriptArchiveStatus = $"{item.Title} · {item.SourceDisplay} · {item.CreatedDisplay}";
        YouTubeTranscriptFileInfo = $"Archiv: {item.Title}{Environment.NewLine}Modell: {item.Model} · Sprache: {item.Language}";
        AppDiagnostics.Log("TRANSCRIPT", $"Archiv geladen: {item.Id}");
    }

    [RelayCommand]
    private void CopyYouTubeTranscriptToAgent()
    {
        if (!TryGetSelectedYouTubeTranscriptBody(out var item, out var body))
            return;

        var prompt = YouTubeTranscriptAgentPromptBuilder.BuildClipboardPrompt(item!.Entry, body!);
        // Failure comes back as false; a warning is then shown and the archive status is left
        // unchanged.
        if (!ClipboardHelper.TrySetText(prompt))
        {
            MessageBox.Show("Prompt konnte nicht in die Zwischenablage kopiert werden.", "YouTube-Transkript",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        YouTubeTranscriptArchiveStatus = $"„{item.Title}“ kopiert — im Cursor-Chat Strg+V, Aufgabe unten anpassen.";
        AppDiagnostics.Log("TRANSCRIPT", $"An Agent kopiert: {item.Id}");
    }

    [RelayCommand]
    private void SendYouTubeTranscriptToPromptChat()
    {
        if (!TryGetSelectedYouTubeTranscriptBody(out var item, out var body))
            return;

        // The built input replaces the compiler input and is saved as draft for the current task
        // before the chat task context is reloaded or the draft reset. Old output and meta are
        // cleared so no result from earlier input stays visible.
        PromptCompilerInput = YouTubeTranscriptAgentPromptBuilder.BuildPromptChatInput(item!.Entry, body!);
        SavePromptCompilerDraftForCurrentTask();
        PromptCompilerStatus = $"Transkript „{item.Title}“ geladen — Frage anpassen, dann „Kompilieren“.";
        PromptCompilerOutput = "";
        PromptCompilerMetaDisplay = "";
        if (SelectedTask != null)
            LoadChatTaskContext(SelectedTask);
        else
            ResetChatTaskDraft();

        // First throws if the main navigation list has no Chat entry.
        SelectedNavItem = NavItemViewModel.Haupt.First(n => n.Section == BoardNavSection.Chat);
        RefreshPromptCompilerPanel();
        YouTubeTranscriptArchiveStatus = $"„{item.Title}“ im Prompt-Chat — Sidebar „Chat“.";
        AppDiagnostics.Log("TRANSCRIPT", $"In Prompt-Chat: {item.Id}");
    }

    [RelayCommand]
    private void DispatchYouTubeTranscriptToBoard()
    {
        try
        {
            // Called inside the try, so a blocked board store ends in the storage hint before the
            // selection is checked or any dialog opens.
            EnsureWritableBoard();
            if (!TryGetSelectedYouTubeTranscriptBody(out var item, out var body))
                return;

            var window = new Views.TranscriptDispatchWindow(this, item!, body!)
            {
                Owner = Application.Current.MainWindow
            };

            // A dialog closed without confirming, or without a result, changes nothing.
            if (window.ShowDialog() != true || window.Result is null)
                return;

            if (!TryAssignTranscriptToBoard(
                    item!.Entry,
                    body!,
                    window.Result,
                    out var message,
                    out var targetTaskId))
            {
                MessageBox.Show(message, "Transkript → Board",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // On success the message goes to both status fields, and the board is saved and
            // refreshed. Only then is the target card looked up and selected.
            YouTubeTranscriptArchiveStatus = message;
            SummaryText = message;
            SaveAndRefresh();
            SelectedTask = FindCard(targetTaskId);
            UpdateDispatchStatus();
            AppDiagnostics.Log("TRANSCRIPT", $"Board-Dispatch: {item.Id} → {targetTaskId}");
        }
        catch (BoardStore.StorageBlockedException ex)
        {
            ShowBoardStorageHint(ex);
        }
    }

    /// <summary>Offene Kanban-Aufgaben für Transkript-Zuweisung (ohne Done/Archiv).</summary>
    public IReadOnlyList<TranscriptDispatchTaskOption> GetTranscriptDispatchTaskOptions() =>
        _board.Tasks
            .Where(t => t.Status is not (BoardStatuses.Done or BoardStatuses.Archived))
            .OrderBy(t => GetStatusSortRank(t.Status))
            .ThenBy(t => t.Priority)
            .ThenByDescending(t => t.UpdatedUtc)
            .Select(t => new TranscriptDispatchTaskOption
            {
                Id = t.Id,
                Display =
                    $"[{BoardStatuses.DisplayName(t.Status)}] P{t.Priority} · {t.Project} · {(t.Title.Length > 70 ? t.Title[..70].TrimEnd() + "…" : t.Title)}"
            })
            .ToList();
}
