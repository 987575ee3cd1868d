/*
 * Drives the prompt-compiler panel of the main view model. It compiles the current input through a
 * script-backed service, runs a task evaluation, and manages the clipboard and the per-task
 * compile history. CompilePromptAsync is the central path: it checks for the script and stores the
 * input as a draft for the linked chat task. It then compiles with the selected security level and
 * the dispatch task's title and description, and either stops on a jury rejection or shows
 * metadata and copies the result. The active task id, the compiled-input fingerprint, the output
 * text and the running flag are shared across these commands. Deleting, applying or clearing
 * history resets the fingerprint when the shown output stops being a fresh compile result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalriVo.Models;
using GalriVo.Services;

namespace GalriVo.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Id of the chat task the compiler is linked to. A null or blank value makes evaluation and
    /// history clearing refuse to run, and makes compiling call SaveChatTaskInternal(null) first.
    /// </summary>
    private string? _activeChatTaskId;


    [RelayCommand(CanExecute = nameof(CanCompilePrompt))]
    private async Task CompilePromptAsync()
    {
        if (PromptCompilerService.ResolveScriptPath() is null)
        {
            MessageBox.Show("Compile-Prompt.ps1 nicht gefunden.", "Prompt-Kompilierer",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Cancels the token of any earlier compile still held here, so the newest run is the only
        // one with a live token, which is passed on to CompileAsync.
        _promptCompilerCts?.Cancel();
        _promptCompilerCts = new CancellationTokenSource();
        var ct = _promptCompilerCts.Token;

        IsPromptCompilerRunning = true;
        // The label only feeds status and meta text. The level id given to the compiler is chosen
        // separately below, from the selection or else the stored setting.
        var levelLabel = SelectedCompileSecurityLevel?.Label ?? "Mittel";
        PromptCompilerStatus = $"Kompiliere ({levelLabel}: Intent/RAG) …";
        PromptCompilerMetaDisplay = "";

        var rawInput = PromptCompilerInput!.Trim();
        // The task id from before any auto-save is kept so the draft can be saved again under a
        // newly assigned id. The draft is first stored under the current task.
        var previousChatTaskId = _activeChatTaskId;
        SavePromptCompilerDraftForCurrentTask();
        try
        {
            if (string.IsNullOrWhiteSpace(_activeChatTaskId))
                SaveChatTaskInternal(null);

            // If saving the chat task changed the active id, the raw input also becomes the draft
            // of the new id. The ids are compared case-insensitively, so a mere casing difference
            // does not count as a change.
            if (!string.Equals(previousChatTaskId, _activeChatTaskId, StringComparison.OrdinalIgnoreCase))
                PromptCompilerDraftStore.Save(_activeChatTaskId, rawInput);

            var dispatchTask = ResolveDispatchTask(autoSaveChat: false);
            var levelId = SelectedCompileSecurityLevel?.Id ?? CompileSecuritySettingsStore.LoadLevel();

            // The resolved input only feeds the fingerprint. The compiler itself receives the raw
            // text plus the dispatch task's title and description as separate arguments.
            var resolvedInput = PromptCompilerInputHelper.ResolveForCompile(
                rawInput,
                dispatchTask?.Title,
                dispatchTask?.Description);
            var compiled = await PromptCompilerService.CompileAsync(
                rawInput,
                levelId,
                dispatchTask?.Title,
                dispatchTask?.Description,
                ct);

            // A failed compile leaves the previous output and fingerprint untouched and returns
            // after logging. The finally block still clears the running flag.
            if (!compiled.Success)
            {
                PromptCompilerStatus = "Fehler.";
                MessageBox.Show(compiled.ErrorMessage ?? "Unbekannter Fehler", "Prompt-Kompilierer",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                AppDiagnostics.Log("COMPILE", $"Fehler: {compiled.ErrorMessage}");
                return;
            }

            PromptCompilerOutput = compiled.Markdown ?? "";
            // The fingerprint ties the new output to the input as resolved with the dispatch task.
            // History actions that swap the output clear it again.
            _compiledInputFingerprint = BuildCompileFingerprint(resolvedInput);
            AddPromptCompilerHistoryEntry(rawInput, compiled);
            // The trimmed input is written back and saved as draft once more, so the stored draft
            // matches what was compiled.
            PromptCompilerInput = rawInput;
            SavePromptCompilerDraftForCurrentTask();
            // A rejection counts only when the jury actually ran; a skipped jury never blocks. On
            // rejection, output and history are already updated, but the clipboard is left alone.
            if (!compiled.JuryApproved && !compiled.JurySkipped)
            {
                PromptCompilerStatus =
                    "Jury ABGELEHNT — Prompt prüfen, nicht blind ausführen.";
                PromptCompilerMetaDisplay =
                    $"Risiko {compiled.JuryRisk} · {compiled.JurySummary} · RAG gefiltert: {compiled.RagFilteredCount}";
                MessageBox.Show(
                    "Die Sicherheits-Jury (Zweitmodell) hat den kompilierten Prompt abgelehnt.\n\n"
                    + (compiled.JurySummary ?? "Verdacht auf untrusted Anweisungen im Kontext.")
                    + "\n\nBitte Verlauf prüfen — Zwischenablage wurde nicht befüllt.",
                    "Sicherheits-Jury",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                AppDiagnostics.Log("COMPILE", $"Jury ABGELEHNT · {compiled.JurySummary}");
                UpdateChatPipelineSteps();
                return;
            }

            // Example: SecurityLabel null with label Mittel, 3 RAG hits, 1 filtered, 0 suspicious,
            // 400 raw and 250 compiled tokens, 1200 ms and no intent source give "Stufe Mittel ·
            // RAG: 3 Treffer · 1 RAG-Treffer entfernt · Token ~400 → ~250 · 1200 ms · " followed
            // by the text from FormatCompileJuryMeta.
            PromptCompilerMetaDisplay =
                $"Stufe {compiled.SecurityLabel ?? levelLabel} · " +
                $"RAG: {(compiled.RagUsed ? $"{compiled.HitCount} Treffer" : "nein")}" +
                (compiled.RagFilteredCount > 0 ? $" · {compiled.RagFilteredCount} RAG-Treffer entfernt" : "") +
                (compiled.RagSuspiciousCount > 0 ? $" · {compiled.RagSuspiciousCount} verdächtig" : "") +
                $" · Token ~{compiled.RawTokens} → ~{compiled.CompiledTokens} · " +
                $"{compiled.TotalMs} ms" +
                (string.IsNullOrWhiteSpace(compiled.IntentSource)
                    ? ""
                    : $" · Intent: {compiled.IntentSource}") +
                $" · {FormatCompileJuryMeta(compiled)}";
            // Clipboard errors are swallowed here. The status then points to the history entry
            // that was already added.
            try
            {
                Clipboard.SetText(PromptCompilerOutput);
                PromptCompilerStatus = compiled.JurySkipped
                    ? $"Fertig ({levelLabel}) — Strg+V im Cursor."
                    : "Grounding + Jury OK — Strg+V im Cursor (läuft nichts automatisch).";
            }
            catch
            {
                PromptCompilerStatus = compiled.JurySkipped
                    ? $"Fertig ({levelLabel}) — Prompt im Verlauf."
                    : "Fertig — Jury OK. Prompt im Verlauf (Zwischenablage fehlgeschlagen).";
            }

            AppDiagnostics.Log("COMPILE",
                $"OK · Stufe={compiled.SecurityLevel} · RAG={compiled.RagUsed} · JurySkipped={compiled.JurySkipped} · {compiled.TotalMs}ms");
            UpdateChatPipelineSteps();
        }
        catch (BoardStore.StorageBlockedException ex)
        {
            // A blocked board store gets the board storage hint instead of a message box, and the
            // status shows the exception text.
            ShowBoardStorageHint(ex);
            PromptCompilerStatus = ex.Message;
        }
        catch (Exception ex)
        {
            PromptCompilerStatus = "Fehler.";
            AppDiagnostics.LogException("COMPILE", ex, nameof(CompilePromptAsync));
            MessageBox.Show(ex.Message, "Prompt-Kompilierer", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Runs on every exit, including the early returns for a failed compile and a jury
            // rejection.
            IsPromptCompilerRunning = false;
            _promptCompilerCts = null;
        }
    }

    [RelayCommand]
    private async Task RunTaskEvaluationAsync()
    {
        if (string.IsNullOrWhiteSpace(_activeChatTaskId))
        {
            MessageBox.Show("Keine Aufgabe verknüpft.", "Prüfung",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (TaskEvaluationService.ResolveScriptPath() is null)
        {
            MessageBox.Show("Invoke-TaskEvaluation.ps1 nicht gefunden.", "Prüfung",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Evaluation reuses the compiler's running flag and status fields, so the panel shows it
        // as busy like a compile. There is no catch here, so only the finally resets the flag if
        // EvaluateAsync throws.
        IsPromptCompilerRunning = true;
        PromptCompilerStatus = "Prüfung: dotnet build + Sicherheits-Jury …";
        try
        {
            var levelId = SelectedCompileSecurityLevel?.Id ?? CompileSecuritySettingsStore.LoadLevel();
            var res = await TaskEvaluationService.EvaluateAsync(_activeChatTaskId, levelId);
            if (!res.Success)
            {
                PromptCompilerStatus = "Prüfung fehlgeschlagen.";
                MessageBox.Show(res.ErrorMessage ?? "Unbekannter Fehler", "Prüfung",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            PromptCompilerMetaDisplay =
                $"Build: {(res.BuildOk ? "OK" : "FAIL")} · Jury: {(res.JuryApproved ? "OK" : "FAIL")} ({res.JuryRisk}) · {res.TotalMs} ms";
            // Passed comes from the result as is. The build and jury flags are shown separately,
            // both in the meta line and in the failure message.
            if (res.Passed)
            {
                PromptCompilerStatus = "Prüfung bestanden — Kriterien abhaken, dann Board auf Fertig.";
                MessageBox.Show(
                    "Build und Sicherheits-Jury OK.\n\nKriterien im Chat prüfen und Board-Status setzen.",
                    "Prüfung", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                PromptCompilerStatus = "Prüfung nicht bestanden.";
                MessageBox.Show(
                    $"Build: {(res.BuildOk ? "OK" : "FEHLER")}\nJury: {(res.JuryApproved ? "OK" : "ABGELEHNT")}\n{res.JurySummary}",
                    "Prüfung", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            UpdateChatPipelineSteps();
        }
        finally
        {
            IsPromptCompilerRunning = false;
        }
    }

    [RelayCommand]
    private void LoadPromptCompilerFromClipboard()
    {
        try
        {
            var text = Clipboard.GetText();
            if (string.IsNullOrWhiteSpace(text))
            {
                MessageBox.Show("Zwischenablage ist leer.", "Prompt-Kompilierer", MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // The clipboard text is trimmed and replaces the input; nothing is compiled until the
            // compile command runs.
            PromptCompilerInput = text.Trim();
            PromptCompilerStatus = "Text aus Zwischenablage geladen — jetzt „Kompilieren“.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Prompt-Kompilierer", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    private void DeletePromptCompilerHistoryItem(PromptCompilerHistoryItemViewModel? item)
    {
        if (item is null)
            return;

        PromptCompilerHistoryStore.Remove(item.Id);
        PromptCompilerHistory.Remove(item);

        // The output is cleared only if it is exactly the deleted entry's markdown, so a different
        // current output survives the delete.
        if (PromptCompilerOutput == item.CompiledMarkdown)
        {
            PromptCompilerOutput = "";
            _compiledInputFingerprint = null;
        }

        // When the last entry of a linked task is removed, the global last-compiled artifacts are
        // cleared as well.
        if (PromptCompilerHistory.Count == 0 && !string.IsNullOrWhiteSpace(_activeChatTaskId))
        {
            PromptCompilerHistoryStore.ClearLastCompiledArtifacts();
        }

        // Example: with 2 entries left and task id abc, the hint reads "2 Einträge für abc.".
        PromptCompilerHistoryHint = PromptCompilerHistory.Count == 0
            ? "Verlauf leer — nach „Kompilieren“ erscheint ein neuer Eintrag."
            : $"{PromptCompilerHistory.Count} Einträge für {_activeChatTaskId}.";
        UpdateChatPipelineSteps();
    }

    [RelayCommand]
    private void ClearPromptCompilerHistoryForActiveTask()
    {
        if (string.IsNullOrWhiteSpace(_activeChatTaskId))
        {
            MessageBox.Show("Keine Aufgabe verknüpft.", "Verlauf",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Any answer other than Yes aborts before storage is touched.
        if (MessageBox.Show(
            "Gesamten Kompilier-Verlauf für diese Aufgabe löschen?\n(globaler last-compiled-prompt wird ebenfalls geleert)",
            "Verlauf leeren",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        // Task artifacts are purged first, then the global last-compiled files, then the UI state.
        // The panel refresh comes last.
        PromptCompilerHistoryStore.PurgeTaskArtifacts(_activeChatTaskId!);
        PromptCompilerHistoryStore.ClearLastCompiledArtifacts();
        ClearActiveChatCompileState();
        RefreshPromptCompilerPanel();
        PromptCompilerStatus = "Verlauf gelöscht — nur dein neuer Text zählt nach dem nächsten Kompilieren.";
    }

    [RelayCommand]
    private void ApplyPromptCompilerHistoryItem(PromptCompilerHistoryItemViewModel? item)
    {
        if (item is null)
            return;

        // A placeholder or invalid stored user text does not overwrite the current input, but
        // output and meta line are always taken from the entry.
        if (!PromptCompilerInputHelper.IsPlaceholderOrInvalid(item.UserText))
            PromptCompilerInput = item.UserText;
        PromptCompilerOutput = item.CompiledMarkdown;
        // Clearing the fingerprint drops the link between the loaded output and any input, in line
        // with the status text that asks for a fresh compile before dispatch.
        _compiledInputFingerprint = null;
        PromptCompilerMetaDisplay = item.MetaLine;
        FocusPromptCompilerHistoryEntry(item.Id);
        PromptCompilerStatus =
            $"Verlauf von {item.TimestampDisplay} manuell übernommen — für Dispatch bitte neu kompilieren oder Text prüfen.";
        UpdateChatPipelineSteps();
    }

    /// <summary>Nur UI — Historie und Verlauf bleiben erhalten.</summary>
    private void ClearActiveChatCompileState()
    {
        PromptCompilerOutput = "";
        PromptCompilerMetaDisplay = "";
        _compiledInputFingerprint = null;
    }

    [RelayCommand]
    private void CopyPromptCompilerHistoryItem(PromptCompilerHistoryItemViewModel? item)
    {
        // Entries without markdown are ignored without any message.
        if (item is null || string.IsNullOrWhiteSpace(item.CompiledMarkdown))
            return;

        try
        {
            Clipboard.SetText(item.CompiledMarkdown);
            PromptCompilerStatus =
                $"Eintrag von {item.TimestampDisplay} kopiert — im Cursor Strg+V.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Prompt-Kompilierer", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    private void CopyCompiledPrompt()
    {
        // Blank or whitespace-only output counts as nothing compiled.
        if (string.IsNullOrWhiteSpace(PromptCompilerOutput))
        {
            MessageBox.Show("Noch kein kompilierter Prompt vorhanden.", "Prompt-Kompilierer",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            Clipboard.SetText(PromptCompilerOutput);
            PromptCompilerStatus = "Kompilierter Prompt in Zwischenablage — im Cursor-Chat Strg+V.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Prompt-Kompilierer", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
