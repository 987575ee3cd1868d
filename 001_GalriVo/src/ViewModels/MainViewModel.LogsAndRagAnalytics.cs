/*
 * Gathers log lines and analytics figures for display and keeps the prompt-compiler history list
 * in step with its store. BuildLogs merges log lines from live tasks, archived tasks and one
 * dispatch record into a single newest-first text. BuildRagAnalytics loads summaries on a
 * background thread and keeps only the newest run's result. ApplyRagAnalytics then fills the
 * display properties and calls ApplyGlobalTokenBalance, which in turn calls
 * ApplyGlobalPeriodLabels. The prompt-compiler methods reload history filtered by the active chat
 * task, and they add newly compiled entries both to the store and to the visible list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using GalriVo.Models;
using GalriVo.Services;

namespace GalriVo.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Each row pairs a sort timestamp with its display text. A line whose timestamp cannot be
    /// parsed takes its task's UpdatedUtc, so it sorts with the task's last change. A
    /// blocked-storage exception stops the whole rebuild, and LogEntryCount and AllLogsText keep
    /// their previous values.
    /// </summary>
    private void BuildLogs()
    {
        try
        {
        var rows = new List<(DateTime Ts, string Line)>();

        foreach (var task in _board.Tasks)
        {
            foreach (var line in task.Log)
            {
                if (TryParseLogTimestamp(line, out var ts))
                    rows.Add((ts, $"[{task.Id}] {line}"));
                else
                    rows.Add((task.UpdatedUtc, $"[{task.Id}] {line}"));
            }
        }

        // Archived tasks go through the same path as live tasks, but their lines get an ARCHIV
        // prefix so the two sources stay distinguishable in the merged text.
        var archive = BoardStore.LoadArchive();
        foreach (var task in archive.Tasks)
        {
            foreach (var line in task.Log)
            {
                if (TryParseLogTimestamp(line, out var ts))
                    rows.Add((ts, $"[ARCHIV:{task.Id}] {line}"));
                else
                    rows.Add((task.UpdatedUtc, $"[ARCHIV:{task.Id}] {line}"));
            }
        }

        // The dispatch record is optional. Its load is wrapped separately so that a broken
        // dispatch file adds nothing but still lets the task logs through.
        if (File.Exists(AgentDispatchService.DispatchPath))
        {
            try
            {
                var dispatch = AgentDispatchService.LoadDispatch();
                // The property pattern adds the dispatch row only when DispatchedUtc has a value.
                // A missing timestamp leaves the dispatch out entirely instead of sorting it with
                // a default date.
                if (dispatch?.DispatchedUtc is { } dt)
                    rows.Add((dt, $"[DISPATCH] {dispatch.TaskId} → {dispatch.Status}"));
            }
            catch
            {
                // ignore broken dispatch JSON
            }
        }

        // OrderByDescending is a stable sort, so rows with equal timestamps keep their insertion
        // order: live tasks first, then archive, then dispatch.
        var ordered = rows
            .OrderByDescending(r => r.Ts)
            .Select(r => r.Line)
            .ToList();

        LogEntryCount = ordered.Count;
        AllLogsText = ordered.Count == 0
            ? "— Keine Log-Einträge —"
            : string.Join(Environment.NewLine, ordered);
        }
        catch (BoardStore.StorageBlockedException ex)
        {
            ShowBoardStorageHint(ex);
        }
    }

    /// <summary>
    /// This is async void, so callers cannot await it and every exception must be caught inside.
    /// Each call takes a new version number. A run whose number is no longer current drops its
    /// result. Example: call A takes 1 and call B takes 2; when A finishes it sees 2 ≠ 1 and
    /// returns, so only B updates the view.
    /// </summary>
    private async void BuildRagAnalytics()
    {
        var loadVersion = Interlocked.Increment(ref _ragAnalyticsLoadVersion);
        RagAnalyticsSubtitle = "Analysedaten werden im Hintergrund geladen…";

        try
        {
            var (summary, cursor, rows) = await Task.Run(() =>
            {
                // The summary is built first because its FirstRagEventUtc is passed to the CSV
                // auto-import. The transcript summary and the event rows are built only after that
                // import has run.
                var summary = RagAnalyticsService.BuildSummary();
                TryAutoImportCursorUsageCsv(summary.FirstRagEventUtc);
                var cursor = CursorTranscriptAnalytics.BuildSummary();
                var rows = RagAnalyticsService.BuildEventRows();
                return (summary, cursor, rows);
            });

            // This check is placed after the await because a newer call may have started while the
            // background work ran.
            if (loadVersion != _ragAnalyticsLoadVersion)
                return;

            ApplyRagAnalytics(summary, cursor, rows);
            // This call is not awaited, so agent usage loads on its own after the analytics
            // figures are applied.
            LoadAgentUsageAsync();
        }
        catch (Exception ex)
        {
            // A failure from a stale run is dropped too, so it cannot overwrite the subtitle of a
            // newer, successful run.
            if (loadVersion != _ragAnalyticsLoadVersion)
                return;

            RagAnalyticsSubtitle = "Analysedaten konnten nicht geladen werden: " + ex.Message;
            AppDiagnostics.LogException("RAG", ex, "Analytics-Hintergrundlauf fehlgeschlagen");
        }
    }

    private void ApplyRagAnalytics(
        RagAnalyticsSummary summary,
        CursorTranscriptSummary cursor,
        List<RagEventRowViewModel> rows)
    {
        // The existing collection is cleared and refilled rather than replaced, so anything bound
        // to RagEventRows keeps the same instance.
        RagEventRows.Clear();
        foreach (var row in rows)
            RagEventRows.Add(row);
        RagHasEvents = rows.Count > 0;
        RagChartHasData = rows.Count > 0;

        // The error branch is taken only when data is unavailable and an error message exists.
        // Missing data without a message falls through to the normal branch, which shows zero or
        // placeholder values.
        if (!summary.DataAvailable && !string.IsNullOrEmpty(summary.ErrorMessage))
        {
            RagAnalyticsSubtitle = "Fehler: " + summary.ErrorMessage;
            RagTotalSavedDisplay = "—";
            RagAvgPctDisplay = "—";
            RagTotalUsedDisplay = "—";
            RagSearchCountDisplay = "0";
            RagOverallSavedPctDisplay = "—";
            RagOverallHeadlineDisplay = "";
            RagOverallDetailDisplay = "";
            RagOverallUsedBarWidth = 0;
            RagOverallSavedBarWidth = 0;
            RagCursorSessionsDisplay = "—";
            RagCursorTokensDisplay = "—";
            RagCursorNote = cursor.Note;
            RagInternalOverviewTitle = "";
            RagInternalOverviewDetail = "";
            RagInternalCorpusShareDisplay = "—";
            RagSinceIntegrationDisplay = "";
            // An empty summary is passed, so the global balance rests only on the transcript
            // estimate. Incrementing RagChartRevision signals the chart to redraw even though the
            // rows are cleared.
            ApplyGlobalTokenBalance(new RagAnalyticsSummary(), cursor.EstimatedTranscriptTokens);
            RagChartRevision++;
        }
        else
        {
            RagCursorSessionsDisplay = cursor.SessionCount.ToString("N0");
            RagCursorTokensDisplay = cursor.DataAvailable
                ? $"{cursor.EstimatedTranscriptTokens:N0} T"
                : "—";
            RagCursorNote = cursor.Note;

            // RoundtripKind keeps the kind or offset stored in the string, so ToLocalTime converts
            // correctly. A missing or unparseable value falls back to showing only the search
            // count.
            if (!string.IsNullOrWhiteSpace(summary.FirstRagEventUtc) &&
                DateTime.TryParse(summary.FirstRagEventUtc, null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var firstRag))
            {
                var local = firstRag.ToLocalTime();
                RagSinceIntegrationDisplay =
                    $"Messung seit {local:dd.MM.yyyy HH:mm} · {summary.SearchCount} dokumentierte RAG-Suchen";
                RagExternalSinceDisplay = $"RAG aktiv seit {local:dd.MM.yyyy}";
            }
            else
            {
                RagSinceIntegrationDisplay = $"{summary.SearchCount} dokumentierte RAG-Suchen";
                RagExternalSinceDisplay = "";
            }

            RagSearchCountDisplay = summary.SearchCount.ToString("N0");
            // With zero searches these fields show fixed zero or dash texts, whatever totals the
            // summary holds.
            RagTotalSavedDisplay = summary.SearchCount > 0
                ? $"{summary.TotalSavedVsRulesHits:N0} T"
                : "0 T";
            RagAvgPctDisplay = summary.SearchCount > 0
                ? $"{summary.AvgSavedPctHits:N1} %"
                : "—";
            RagTotalUsedDisplay = summary.SearchCount > 0
                ? $"{summary.TotalRagTokens:N0} T"
                : "0 T";

            // Requiring TotalWithoutRagTokens > 0 also guards the divisions in the bar widths
            // below.
            if (summary.SearchCount > 0 && summary.TotalWithoutRagTokens > 0)
            {
                RagOverallSavedPctDisplay = $"{summary.OverallSavedPctOfHypothetical:N1} %";
                RagOverallHeadlineDisplay =
                    $"{summary.OverallSavedPctOfHypothetical:N1} % des hypothetischen internen Kontexts gespart";
                RagOverallDetailDisplay =
                    $"Ohne RAG (addiert): {summary.TotalWithoutRagTokens:N0} T · " +
                    $"Mit RAG: {summary.TotalRagTokens:N0} T · Ersparnis: {summary.TotalSavedVsRulesHits:N0} T";
                RagInternalOverviewTitle =
                    $"RAG spart insgesamt {summary.TotalSavedVsRulesHits:N0} Token internen Kontext";
                RagInternalOverviewDetail =
                    $"Statt {summary.TotalWithoutRagTokens:N0} T (Rules + volle Trefferdateien bei allen Suchen) " +
                    $"wurden nur {summary.TotalRagTokens:N0} T geladen. " +
                    $"Cloud-Anfragen an Cursor-Modelle laufen davon unabhängig — RAG wirkt auf den lokalen Wissens-Kontext, " +
                    $"der sonst in Agent-Prompts landen würde.";
                RagInternalCorpusShareDisplay =
                    $"{summary.RagSavedPctOfInternalCorpus:N2} % deines lokalen Scan-Corpus ({summary.CorpusBaselineTokens:N0} T)";
                // Both bars are scaled against the hypothetical total, with 520 as full width, and
                // Math.Max keeps each at least 4 wide. Example: 2,000 used of 10,000 gives 0.2 ×
                // 520 = 104, and 8,000 saved gives 416. A value of 10 of 10,000 gives 0.52, which
                // is raised to 4.
                RagOverallUsedBarWidth = Math.Max(4,
                    (double)summary.TotalRagTokens / summary.TotalWithoutRagTokens * 520);
                RagOverallSavedBarWidth = Math.Max(4,
                    (double)summary.TotalSavedVsRulesHits / summary.TotalWithoutRagTokens * 520);
            }
            else
            {
                RagOverallSavedPctDisplay = "—";
                RagOverallHeadlineDisplay = "Noch keine Gesamtbilanz — erste RAG-Suche abwarten";
                RagOverallDetailDisplay = "";
                RagInternalOverviewTitle = "RAG-Ersparnis intern: noch keine Daten";
                RagInternalOverviewDetail =
                    "Sobald Search-LorbeRo.ps1 läuft, siehst du hier die gesparte interne Kontextmenge über alle Suchen.";
                RagInternalCorpusShareDisplay = "—";
                RagOverallUsedBarWidth = 0;
                RagOverallSavedBarWidth = 0;
            }

            RagRulesBaselineDisplay = $"{summary.RulesBaselineTokens:N0} T ({summary.RulesFileCount} Dateien)";
            RagCorpusBaselineDisplay = $"{summary.CorpusBaselineTokens:N0} T ({summary.CorpusFileCount} Dateien)";
            // The baseline timestamp is cut to at most 16 characters and the T is replaced, so a
            // value shaped like yyyy-MM-ddTHH:mm:ss… becomes yyyy-MM-dd HH:mm. Math.Min prevents
            // an out-of-range slice on shorter strings.
            var baselineNote = string.IsNullOrWhiteSpace(summary.BaselineUtc)
                ? "Baseline nicht gemessen"
                : "Baseline: " + summary.BaselineUtc[..Math.Min(16, summary.BaselineUtc.Length)].Replace('T', ' ') + " UTC";
            RagAnalyticsSubtitle = summary.SearchCount > 0
                ? $"{summary.SearchCount} dokumentierte Suchen · {baselineNote} · Daten: {summary.DataPath}"
                : $"Noch keine Suchen aufgezeichnet · {baselineNote} · Daten: {summary.DataPath}";
            RagMethodologyText =
                "Geschätzte Token (Heuristik). RAG-Ersparnis = interner Kontext, der nicht in Prompts musste. " +
                "Globale % = Ersparnis ÷ (Cursor-Verbrauch + RAG-Verbrauch + Ersparnis).";

            ApplyGlobalTokenBalance(summary, cursor.EstimatedTranscriptTokens);

            // The page subtitle is refreshed only while the analytics page with the token tool is
            // shown, so other pages keep their own subtitle.
            if (IsRagAnalyticsPage && SelectedWerkzeug == WerkzeugTool.TokenRag)
                ApplyWerkzeugPageSubtitle();

            RagChartEmptyHint = summary.SearchCount == 0
                ? "Noch keine RAG-Suchen — jeder Search-LorbeRo.ps1-Lauf wird automatisch erfasst."
                : "";
            RagChartRevision++;
            AppDiagnostics.Log("RAG", $"Analytics geladen · Suchen={summary.SearchCount} · Ersparnis={summary.TotalSavedVsRulesHits:N0}");
        }
    }

    /// <summary>
    /// The stored external value pre-fills the input only when the input is blank, so text the user
    /// has typed is not overwritten.
    /// </summary>
    private void ApplyGlobalTokenBalance(RagAnalyticsSummary summary, long transcriptEstimate)
    {
        var external = ExternalTokenUsageStore.Load();
        if (external.CursorTokensTotal > 0 && string.IsNullOrWhiteSpace(RagExternalTokensInput))
            RagExternalTokensInput = external.CursorTokensTotal.ToString("N0");

        var balance = ExternalTokenUsageStore.BuildGlobalBalance(summary, transcriptEstimate);

        RagGlobalExternalDisplay = $"{balance.ExternalTokensUsed:N0} T";
        RagGlobalLocalUsedDisplay = $"{balance.LocalRagTokensUsed:N0} T";
        RagGlobalAllInDisplay = $"{balance.GlobalTokensUsed:N0} T";
        RagGlobalSavedDisplay = $"{balance.LocalRagTokensSaved:N0} T";
        RagGlobalHypotheticalDisplay = $"{balance.HypotheticalTotalTokens:N0} T";
        ApplyGlobalPeriodLabels(summary, external);

        // There are three outcomes. With an external entry and a non-zero hypothetical total, the
        // all-in percentage is shown. With local data only, a local percentage is shown inside the
        // formula text. Otherwise only an instruction is shown.
        if (balance.HasExternalEntry && balance.HypotheticalTotalTokens > 0)
        {
            RagGlobalSavingsPctDisplay = $"{balance.GlobalSavingsPercentage:N1} %";
            RagGlobalFormulaDisplay =
                $"Ersparnis {balance.LocalRagTokensSaved:N0} ÷ (Verbraucht {balance.GlobalTokensUsed:N0} + Ersparnis {balance.LocalRagTokensSaved:N0})";
        }
        else if (balance.HypotheticalTotalTokens > 0)
        {
            RagGlobalSavingsPctDisplay = "—";
            // The local percentage is saved ÷ hypothetical total, rounded to one decimal. Example:
            // 8,000 saved and 10,000 hypothetical gives 80.0 %. The hypothetical total is known to
            // be non-zero in this branch.
            RagGlobalFormulaDisplay =
                $"Intern ohne Cursor: {balance.LocalRagTokensSaved:N0} ÷ ({balance.LocalRagTokensUsed:N0} + {balance.LocalRagTokensSaved:N0}) " +
                $"= {Math.Round(100.0 * balance.LocalRagTokensSaved / balance.HypotheticalTotalTokens, 1):N1} % — für All-In % Cursor oben eintragen.";
        }
        else
        {
            RagGlobalSavingsPctDisplay = "—";
            RagGlobalFormulaDisplay = "Cursor-Verbrauch eintragen + RAG-Suchen nötig für Prozent.";
        }

        // If the stored update time cannot be parsed, it is shown as the raw string instead of
        // being dropped.
        if (balance.HasExternalEntry && !string.IsNullOrWhiteSpace(balance.ExternalUpdatedUtc))
        {
            var when = DateTime.TryParse(balance.ExternalUpdatedUtc, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var dt)
                ? dt.ToLocalTime().ToString("dd.MM.yyyy HH:mm")
                : balance.ExternalUpdatedUtc;
            var latestDoc = ExternalTokenUsageStore.Load();
            // A non-empty SourceFiles list marks the figures as coming from a CSV import. Without
            // it, the hint reports a manually saved value.
            if (latestDoc.SourceFiles?.Length > 0)
            {
                var names = string.Join(", ", latestDoc.SourceFiles);
                // When FilterSinceUtc is set, the event count refers only to the period since that
                // start. Otherwise the all-time count is shown.
                var scope = !string.IsNullOrWhiteSpace(latestDoc.FilterSinceUtc)
                    ? $"seit RAG-Start · {latestDoc.EventCount} Events"
                    : $"{latestDoc.EventCountAllTime} Events";
                RagExternalHintDisplay = $"CSV importiert ({names}) · {scope} · Stand {when}";
                if (latestDoc.CursorTokensAllTime > latestDoc.CursorTokensTotal)
                {
                    RagExternalHintDisplay +=
                        $" · Gesamt in CSV: {latestDoc.CursorTokensAllTime:N0} T (ältere Events vor RAG nicht in Bilanz)";
                }
            }
            else
            {
                RagExternalHintDisplay = "Cursor-Stand gespeichert: " + when;
            }
        }
        else if (transcriptEstimate > 0)
            RagExternalHintDisplay =
                $"Transkript-Schätzung (nur Orientierung): ca. {transcriptEstimate:N0} T — bitte echten Wert aus Cursor → Usage eintragen.";
        else
            RagExternalHintDisplay = string.IsNullOrWhiteSpace(RagExternalSinceDisplay)
                ? "Cursor → Settings → Usage: Gesamtverbrauch (Text, Code, Bilder) hier eintragen und Speichern."
                : RagExternalSinceDisplay + " — nur den Cursor-Verbrauch ab diesem Datum eintragen (nicht den Gesamtstand vor RAG).";

        RagCsvImportHintDisplay =
            "CSV auf die Karte ziehen oder „CSV importieren…“ — Cursor legt den Export oft woanders ab als Downloads. " +
            "Auto-Scan: " + CursorUsageCsvImporter.GetSearchDirectoriesDisplay();
    }

    /// <summary>
    /// The period starts at the first RAG event, or at the CSV filter start if that is missing. It
    /// ends at the last CSV event, or at the current time. Without any start, a fixed explanation
    /// is shown and the method returns.
    /// </summary>
    private void ApplyGlobalPeriodLabels(RagAnalyticsSummary summary, ExternalTokenUsageDocument external)
    {
        DateTime? periodStartUtc = null;
        if (!string.IsNullOrWhiteSpace(summary.FirstRagEventUtc) &&
            DateTime.TryParse(summary.FirstRagEventUtc, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var rag))
            periodStartUtc = rag.ToUniversalTime();
        else if (!string.IsNullOrWhiteSpace(external.FilterSinceUtc) &&
                 DateTime.TryParse(external.FilterSinceUtc, null,
                     System.Globalization.DateTimeStyles.RoundtripKind, out var csvSince))
            periodStartUtc = csvSince.ToUniversalTime();

        DateTime? csvLastUtc = null;
        if (!string.IsNullOrWhiteSpace(external.LastEventUtc) &&
            DateTime.TryParse(external.LastEventUtc, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var lastCsv))
            csvLastUtc = lastCsv.ToUniversalTime();

        if (periodStartUtc == null)
        {
            RagGlobalPeriodTitleDisplay = "Zeitraum: noch unbekannt — erste RAG-Suche abwarten";
            RagGlobalPeriodDetailDisplay =
                "Die %-Zahl vergleicht RAG-Ersparnis mit Cursor-Verbrauch im gleichen Zeitraum. " +
                "Ohne RAG-Startdatum kann der Cursor-Anteil nicht sauber eingegrenzt werden.";
            return;
        }

        var startLocal = periodStartUtc.Value.ToLocalTime();
        var endUtc = csvLastUtc ?? DateTime.UtcNow;
        var endLocal = endUtc.ToLocalTime();
        // The day count rounds up and is at least 1. Example: 30 hours gives 1.25, so 2 days; a
        // zero or negative span gives 1.
        var days = Math.Max(1, (int)Math.Ceiling((endLocal - startLocal).TotalDays));

        RagGlobalPeriodTitleDisplay =
            $"Zeitraum dieser Bilanz: {startLocal:dd.MM.yyyy HH:mm} – {endLocal:dd.MM.yyyy HH:mm} (ca. {days} Tag(e)) — nur seit RAG-Start";

        var parts = new List<string>
        {
            "Die Prozentzahl bezieht sich nicht auf deine gesamte Cursor-Laufzeit (z. B. 3 Monate), sondern nur auf diesen kurzen RAG-Zeitraum.",
            $"Cursor-Verbrauch: {external.EventCount} CSV-Events seit RAG-Start.",
            $"RAG-Ersparnis: {summary.SearchCount} dokumentierte Suchen im gleichen Zeitraum."
        };

        // The excluded portion is all-time minus filtered. It is mentioned only when the
        // difference in events is positive, so a token difference without extra events adds no
        // sentence.
        if (external.CursorTokensAllTime > external.CursorTokensTotal && external.CursorTokensAllTime > 0)
        {
            var olderTokens = external.CursorTokensAllTime - external.CursorTokensTotal;
            var olderEvents = external.EventCountAllTime - external.EventCount;
            if (olderEvents > 0)
            {
                parts.Add(
                    $"Nicht in dieser Bilanz: ca. {olderTokens:N0} T Cursor-Verbrauch aus {olderEvents} älteren Events vor RAG " +
                    $"(Gesamt in CSV: {external.CursorTokensAllTime:N0} T seit {FormatCsvFirstEvent(external)}).");
            }
        }

        parts.Add(
            "Fairer Vergleich: RAG kann nur Token sparen, die nach RAG-Start in Cursor-Anfragen geflossen wären — deshalb zählt der Cursor-Verbrauch davor nicht mit.");

        RagGlobalPeriodDetailDisplay = string.Join(" ", parts);
    }

    /// <summary>
    /// Falls back to a fixed label when the first CSV event is missing or cannot be parsed.
    /// Otherwise it shows only the local date.
    /// </summary>
    private static string FormatCsvFirstEvent(ExternalTokenUsageDocument external)
    {
        if (string.IsNullOrWhiteSpace(external.FirstEventUtc) ||
            !DateTime.TryParse(external.FirstEventUtc, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var dt))
            return "CSV-Start";
        return dt.ToLocalTime().ToString("dd.MM.yyyy");
    }

    private void RefreshPromptCompilerPanel()
    {
        // The history list is rebuilt from the store on each refresh. With an active chat task,
        // only entries carrying that task's id are kept.
        PromptCompilerHistory.Clear();
        IReadOnlyList<PromptCompilerHistoryEntry> historyToShow = PromptCompilerHistoryStore.LoadEntries();
        if (!string.IsNullOrWhiteSpace(_activeChatTaskId))
        {
            historyToShow = historyToShow
                .Where(e => e.TaskId == _activeChatTaskId)
                .ToList();
        }
        foreach (var hist in historyToShow)
            PromptCompilerHistory.Add(new PromptCompilerHistoryItemViewModel(hist));

        // The hint depends first on whether a task is linked, then on whether the filtered list is
        // empty.
        PromptCompilerHistoryHint = string.IsNullOrWhiteSpace(_activeChatTaskId)
            ? "Keine Aufgabe verknüpft — Speichern legt Task an und filtert den Verlauf."
            : PromptCompilerHistory.Count == 0
                ? "Noch kein Verlauf — nach „Kompilieren“ erscheint ein neuer Eintrag (kein Auto-Reuse)."
                : $"{PromptCompilerHistory.Count} Einträge — nur manuell „Übernehmen“, nicht automatisch.";

        var scriptPath = PromptCompilerService.ResolveScriptPath();
        // The status is set only when the script is missing. A found script leaves any existing
        // status text unchanged.
        if (scriptPath == null)
            PromptCompilerStatus = "Compile-Prompt.ps1 nicht gefunden — Skripte unter global-knowledge\\scripts\\lorbero-rag prüfen.";

        UpdateChatPipelineSteps();
        UpdateActionButtons();
    }

    /// <summary>
    /// The match ignores case. Every other item is un-highlighted, but items that are already
    /// expanded stay expanded.
    /// </summary>
    private void FocusPromptCompilerHistoryEntry(string entryId)
    {
        foreach (var item in PromptCompilerHistory)
        {
            item.IsHighlighted = string.Equals(item.Id, entryId, StringComparison.OrdinalIgnoreCase);
            if (item.IsHighlighted)
                item.IsExpanded = true;
        }
    }

    private void AddPromptCompilerHistoryEntry(string userText, PromptCompileResult result)
    {
        // The security label comes from the result first, then from the selected level, then from
        // a fixed default. Filtered, suspicious, intent and jury-summary parts appear only when
        // they have a value.
        var metaLine =
            $"Stufe {result.SecurityLabel ?? SelectedCompileSecurityLevel?.Label ?? "Mittel"}" +
            $" · RAG: {(result.RagUsed ? $"{result.HitCount} Treffer" : "nein")}" +
            $"{(result.RagFilteredCount > 0 ? $" · {result.RagFilteredCount} gefiltert" : "")}" +
            $"{(result.RagSuspiciousCount > 0 ? $" · {result.RagSuspiciousCount} verdächtig" : "")}" +
            $" · Token ~{result.RawTokens} → ~{result.CompiledTokens} · {result.TotalMs} ms" +
            $"{(string.IsNullOrWhiteSpace(result.IntentSource) ? "" : " · Intent: " + result.IntentSource)}" +
            $" · Jury: {(result.JuryApproved ? "OK" : "ABGELEHNT")} ({result.JuryRisk})" +
            $"{(string.IsNullOrWhiteSpace(result.JurySummary) ? "" : " — " + result.JurySummary)}";
        var entry = new PromptCompilerHistoryEntry
        {
            Id = Guid.NewGuid().ToString("N"),
            Utc = DateTime.UtcNow.ToString("O"),
            UserText = userText.Trim(),
            CompiledMarkdown = result.Markdown ?? "",
            MetaLine = metaLine,
            TaskId = _activeChatTaskId,
            RagUsed = result.RagUsed,
            HitCount = result.HitCount,
            TotalMs = result.TotalMs,
            JuryApproved = result.JuryApproved,
            JuryRisk = result.JuryRisk,
            JurySummary = result.JurySummary,
            SecurityLevel = result.SecurityLevel,
            SecurityLabel = result.SecurityLabel
        };
        // The entry is always stored. It goes to the top of the visible list only when no task
        // filter is active or it belongs to the active task, which matches the filter applied in
        // RefreshPromptCompilerPanel.
        PromptCompilerHistoryStore.Append(entry);
        if (string.IsNullOrWhiteSpace(_activeChatTaskId) || entry.TaskId == _activeChatTaskId)
            PromptCompilerHistory.Insert(0, new PromptCompilerHistoryItemViewModel(entry));
        // The task title is filled from the prompt only while it is blank. Example: a
        // 100-character prompt keeps its first 72 characters, trailing spaces are trimmed, and an
        // ellipsis is appended.
        if (string.IsNullOrWhiteSpace(NewTitle.Trim()) && userText.Length > 0)
        {
            var shortTitle = userText.Trim();
            if (shortTitle.Length > 72)
                shortTitle = shortTitle[..72].TrimEnd() + "…";
            NewTitle = shortTitle;
        }

        UpdateChatPipelineSteps();
    }

    private bool CanCompilePrompt()
    {
        // Compiling is allowed only while no compile run is in progress.
        return !IsPromptCompilerRunning;
    }

}
