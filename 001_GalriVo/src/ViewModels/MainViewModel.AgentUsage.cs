/*
 * Loads agent token usage off the UI thread and turns it into per-provider status text,
 * calibration text and table rows. It also keeps the board's run cards in order and tracks
 * prompt-compiler draft and fingerprint state. Each load takes a new version from
 * _agentUsageLoadVersion, and only the newest of overlapping loads writes results. The scan and
 * Claude snapshots it keeps in _lastAgentScan and _claudeLimitSnapshots are reused when a manual
 * snapshot is saved and when the table is rebuilt. Prompt edits restart a 400 ms timer before the
 * draft is saved. A fingerprint of the resolved input plus the security level decides whether
 * compiled output still matches the input.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GalriVo.Models;
using GalriVo.Services;

namespace GalriVo.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Saving is offered only outside inspection mode, and SaveClaudeLimitSnapshot checks the same
    /// flag again.
    /// </summary>
    public bool AgentUsageClaudeSaveEnabled => !InspectionMode.Enabled;

    private async Task LoadAgentUsageAsync()
    {
        // A later call bumps the field, so a stale call drops its results, its error text and its
        // loading-flag reset. Example: load A gets version 1 and overlapping load B gets 2; when A
        // finishes, 1 != 2, so A returns without touching the UI.
        var version = Interlocked.Increment(ref _agentUsageLoadVersion);
        AgentUsageIsLoading = true;
        AgentUsageReloadEnabled = false;
        AgentUsageFooter = "Protokolle werden gelesen…";
        try
        {
            // The flag is read before Task.Run, and in inspection mode the scanner is told not to
            // persist its cache.
            var persistCache = !InspectionMode.Enabled;
            // The scan and the snapshot loading run on a thread-pool thread; the properties are
            // set only after the await.
            var (scan, claudeSnaps, claudeSkipped) =
                await Task.Run(() =>
                {
                    var scanner = new AgentTokenUsageScanner(persistCache: persistCache);
                    var s = scanner.Scan();
                    var (snaps, skipped) = new LimitSnapshotStore().LoadAll();
                    return (s, snaps, skipped);
                });
            if (version != _agentUsageLoadVersion)
                return;

            _lastAgentScan = scan;
            _claudeLimitSnapshots = claudeSnaps;
            ApplyAgentUsageReport(scan, claudeSnaps, claudeSkipped);
            // The time of day is formatted with German culture for the footer.
            var ts = DateTime.Now.ToString("HH:mm", System.Globalization.CultureInfo.GetCultureInfo("de-DE"));
            AgentUsageFooter =
                $"Gelesen: {scan.FilesChecked} Dateien, {scan.AnswerCount} Antworten, {scan.LinesSkipped} Zeilen übersprungen · Stand {ts}";
        }
        catch (Exception ex)
        {
            if (version != _agentUsageLoadVersion)
                return;
            AgentUsageFooter = "Fehler beim Einlesen: " + ex.Message;
            AppDiagnostics.LogException("AgentUsage", ex, "Einlesen fehlgeschlagen");
        }
        finally
        {
            // Only the newest load clears the loading state; a stale call leaves that to the newer
            // load that is still running.
            if (version == _agentUsageLoadVersion)
            {
                AgentUsageIsLoading = false;
                AgentUsageReloadEnabled = true;
            }
        }
    }

    [RelayCommand]
    private async Task ReloadAgentUsageAsync()
    {
        // Reloads are ignored while a load runs, though LoadAgentUsageAsync would still cope with
        // overlap through its version check.
        if (AgentUsageIsLoading)
            return;
        await LoadAgentUsageAsync();
    }

    [RelayCommand]
    private void SaveClaudeLimitSnapshot()
    {
        if (InspectionMode.Enabled)
            return;
        AgentUsageClaudeInputError = "";
        // Commas become dots, so "42,5" parses as 42.5 under the invariant culture. The week value
        // is parsed only if the five-hour value parsed.
        if (!double.TryParse(
                AgentUsageClaudeFuenfStdInput.Replace(',', '.'),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out var fiveHourPercent)
            || !double.TryParse(
                AgentUsageClaudeWocheInput.Replace(',', '.'),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out var weekPercent))
        {
            AgentUsageClaudeInputError = "Bitte gültige Prozentzahlen eingeben (0–100).";
            return;
        }

        // The bounds are inclusive: 0 and 100 pass, and 100.1 is rejected.
        if (fiveHourPercent < 0 || fiveHourPercent > 100 || weekPercent < 0 || weekPercent > 100)
        {
            AgentUsageClaudeInputError = "Prozentwerte müssen zwischen 0 und 100 liegen.";
            return;
        }

        try
        {
            // After the append, all snapshots are reloaded so the in-memory list matches the
            // store; the reload's skipped count is dropped and 0 is passed on.
            new LimitSnapshotStore().Append(fiveHourPercent, weekPercent, source: "manuell", plan: "Pro");
            var (snaps, _) = new LimitSnapshotStore().LoadAll();
            _claudeLimitSnapshots = snaps;
            // Without an earlier scan the table is not rebuilt.
            if (_lastAgentScan != null)
                ApplyAgentUsageReport(_lastAgentScan, snaps, 0);
        }
        catch (Exception ex)
        {
            // Append or reload failures appear as input error text instead of propagating.
            AgentUsageClaudeInputError = ex.Message;
        }
    }

    private void ApplyAgentUsageReport(
        AgentTokenScanResult scan,
        List<ClaudeLimitSnapshot> claudeSnaps,
        int claudeSkipped)
    {
        var external = ExternalTokenUsageStore.Load();
        // The label is the range "first – last" when both event times are set, and otherwise the
        // update timestamp.
        var externalLabel = external.FirstEventUtc != null && external.LastEventUtc != null
            ? external.FirstEventUtc + " – " + external.LastEventUtc
            : external.UpdatedUtc;
        // The index is clamped before the cast, so 7 becomes 4 and -1 becomes 0.
        var mode = (AgentUsagePeriodMode)Math.Clamp(AgentUsagePeriodIndex, 0, 4);
        // The external Cursor total is passed only when it is positive; zero or less becomes null.
        var report = AgentUsageReport.Build(
            scan,
            claudeSnaps,
            claudeSkipped,
            mode,
            external.CursorTokensTotal > 0 ? external.CursorTokensTotal : null,
            externalLabel);
        // A provider missing from the report yields empty status text.
        AgentUsageClaudeStatus = report.ProviderStatuses.FirstOrDefault(s => s.Anbieter == "Claude Code")?.StatusText ?? "";
        AgentUsageCodexStatus = report.ProviderStatuses.FirstOrDefault(s => s.Anbieter == "Codex")?.StatusText ?? "";
        AgentUsageClaudeCalibration = string.Join(Environment.NewLine,
            report.Calibrations.Where(c => c.Anbieter == "Claude Code").Select(c => c.Text));
        AgentUsageCodexCalibration = string.Join(Environment.NewLine,
            report.Calibrations.Where(c => c.Anbieter == "Codex").Select(c => c.Text));
        // All rows are cleared and refilled, so each rebuild creates new row view models.
        AgentUsageTableRows.Clear();
        foreach (var row in report.TableRows)
            AgentUsageTableRows.Add(AgentUsageTableRowViewModel.From(row));
    }

    private void RebuildAgentUsageTable()
    {
        // Nothing happens before the first successful load, and rebuilds report the snapshot skip
        // count as 0.
        if (_lastAgentScan == null)
            return;
        ApplyAgentUsageReport(_lastAgentScan, _claudeLimitSnapshots, 0);
    }

    private void RefreshBoardRunCards()
    {
        // Open runs come before in-progress tasks and closed runs before done tasks; this combined
        // order is the display order.
        UpdateCards(
            BoardInProgressCards,
            Delegations.Runs.Where(r => r.IsOpen).Cast<object>().Concat(InProgressTasks).ToArray());
        UpdateCards(
            BoardDoneCards,
            Delegations.Runs.Where(r => !r.IsOpen).Cast<object>().Concat(DoneTasks).ToArray());
    }

    /// <summary>Sortiert per <see cref="ObservableCollection{T}.Move"/> — Karten behalten ihr Container-Element und damit Maus-Capture.</summary>
    private static void UpdateCards(ObservableCollection<object> cards, object[] desired)
    {
        // Walking backwards keeps the indices of the cards not yet visited valid while cards
        // absent from desired are removed.
        for (var i = cards.Count - 1; i >= 0; i--)
        {
            if (!desired.Contains(cards[i]))
                cards.RemoveAt(i);
        }

        // After removal every card is in desired, so placing each target in turn is enough.
        // Example: cards [B, A] and desired [A, B, C]: A moves from 1 to 0, B is already at 1, and
        // C is inserted at 2.
        for (var target = 0; target < desired.Length; target++)
        {
            var from = cards.IndexOf(desired[target]);
            if (from < 0)
                cards.Insert(target, desired[target]);
            else if (from != target)
                cards.Move(from, target);
        }
    }

    [RelayCommand]
    private void OpenAgentRun(DelegationProgress run)
    {
        Delegations.SelectedRunId = run.Id;
        OpenNavSection(BoardNavSection.Delegations);
    }

    public bool HasSelectedTask => SelectedTask != null;

    public string BoardTaskFormTitle =>
        IsBoardTaskFormEditMode ? "Bestehende Aufgabe bearbeiten" : "Neue Aufgabe";

    public bool CanUseEditBoardTaskForm => SelectedTask != null;

    /// <summary>
    /// True when the selected item's section matches a section in NavItemViewModel.Mehr.
    /// </summary>
    public bool IsMehrSectionActive =>
        SelectedNavItem is { } n && NavItemViewModel.Mehr.Any(m => m.Section == n.Section);

    public bool HasCompiledPromptOutput => !string.IsNullOrWhiteSpace(PromptCompilerOutput);

    private void SchedulePromptCompilerDraftSave()
    {
        // The timer is created once and reused.
        _promptDraftSaveTimer ??= new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(400)
        };
        // Stop then Start restarts the interval, so a burst of edits saves only 400 ms after the
        // last one. Removing the handler before adding it keeps it attached once.
        _promptDraftSaveTimer.Stop();
        _promptDraftSaveTimer.Tick -= OnPromptDraftSaveTimerTick;
        _promptDraftSaveTimer.Tick += OnPromptDraftSaveTimerTick;
        _promptDraftSaveTimer.Start();
    }

    private void OnPromptDraftSaveTimerTick(object? sender, EventArgs e)
    {
        // The timer is stopped so that each schedule causes a single save.
        _promptDraftSaveTimer?.Stop();
        SavePromptCompilerDraftForCurrentTask();
    }

    private void SavePromptCompilerDraftForCurrentTask()
    {
        var text = PromptCompilerInput?.Trim() ?? "";
        // Blank input is not saved, so this call leaves any earlier draft for the task as it was.
        if (text.Length == 0)
            return;
        // The trimmed text is stored under the active chat task id.
        PromptCompilerDraftStore.Save(_activeChatTaskId, text);
    }

    private void InvalidateCompiledFingerprintUnlessMatches(string input)
    {
        if (string.IsNullOrWhiteSpace(_compiledInputFingerprint))
            return;
        var fingerprint = BuildCompileFingerprint(input ?? "");
        // Any ordinal difference in the normalized text or the level clears the fingerprint, after
        // which IsCompiledOutputCurrent returns false; the status warning appears only when there
        // is output.
        if (!string.Equals(_compiledInputFingerprint, fingerprint, StringComparison.Ordinal))
        {
            _compiledInputFingerprint = null;
            if (!string.IsNullOrWhiteSpace(PromptCompilerOutput))
                PromptCompilerStatus = "Frage geändert — bitte neu kompilieren vor Dispatch.";
        }
    }

    private string BuildCompileFingerprint(string rawInput)
    {
        var resolved = PromptCompilerInputHelper.ResolveForCompile(rawInput, NewTitle, NewDescription);
        // The level comes from the selected option, or else from the stored setting. It is trimmed
        // and lowercased, so "High " and "high" give the same fingerprint.
        var level = SelectedCompileSecurityLevel?.Id ?? CompileSecuritySettingsStore.LoadLevel();
        return PromptCompilerHistoryStore.NormalizeUserText(resolved) + "|" + level.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// The fingerprint must exist and equal one rebuilt from the current input, title, description
    /// and level.
    /// </summary>
    private bool IsCompiledOutputCurrent() =>
        !string.IsNullOrWhiteSpace(_compiledInputFingerprint) &&
        string.Equals(_compiledInputFingerprint, BuildCompileFingerprint(PromptCompilerInput), StringComparison.Ordinal);

    public IReadOnlyList<CompileSecurityLevelOption> CompileSecurityLevelOptions => CompileSecurityLevelOption.All;

    /// <summary>
    /// The match ignores case, so "Whisper" also counts.
    /// </summary>
    public bool IsYouTubeWhisperSource =>
        string.Equals(YouTubeTranscriptSourceKind, "whisper", StringComparison.OrdinalIgnoreCase);
}
