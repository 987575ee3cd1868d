/*
 * Turns delegation protocol lines into DelegationEvent records and builds DelegationProgress runs
 * from START events. Runs are then enriched from their log text (rounds, script end, exit code,
 * quota hits). Whole run lists are post-processed for orphaned runs and blocker resolutions.
 * Finally each run gets a display State and Phase. UpdatePhase reads the State that UpdateState
 * sets, so UpdateState has to run first for the "wartet" phase to be chosen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using GalriVo.Models;

namespace GalriVo.Services;

public static class DelegationLineParser
{
    /// <summary>
    /// Groups are timestamp, kind, project, tool and free text. Project and tool cannot contain a
    /// pipe, but the text group takes the rest of the line, pipes included.
    /// </summary>
    private static readonly Regex EventPattern = new(@"^- (\d{4}-\d{2}-\d{2} \d{2}:\d{2}) \| (START|ENDE|SCHRITT|BLOCKER) \| ([^|]+) \| ([^|]+) \| (.*)$");
    // "Blocker gelöst:" marks an explicit resolution.
    private static readonly Regex BlockerResolvedMarker = new(@"Blocker\s+gel[oö]st\s*:", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

public static DelegationEvent? Parse(string line)
    {
        // Any line holding the Unicode replacement character is dropped entirely rather than
        // parsed.
        if (line.Contains('�')) return null;
        var match = EventPattern.Match(line);
        if (!match.Success || string.IsNullOrWhiteSpace(match.Groups[3].Value)
            || string.IsNullOrWhiteSpace(match.Groups[4].Value) || string.IsNullOrWhiteSpace(match.Groups[5].Value)
            || !DateTime.TryParseExact(match.Groups[1].Value, "yyyy-MM-dd HH:mm",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var time))
            return null; // Structure corrupted (e.g. empty project/tool box): skip instead of a half-empty card
        // Project and tool are trimmed, the text is kept as matched, and the raw line is stored
        // alongside.
        return new DelegationEvent(time, match.Groups[2].Value, match.Groups[3].Value.Trim(), match.Groups[4].Value.Trim(), match.Groups[5].Value, line);
    }

    public static string Worktree(string text)
    {
        // Takes a drive-letter path after "Arbeitsort " or "Ort:" up to a semicolon or line end.
        // The path is then cut at ". Noch nicht" and loses a trailing dot, and the result is empty
        // when no path is found.
        var match = Regex.Match(text, @"(?:Arbeitsort\s+|Ort:\s*)([A-Za-z]:\\[^;\r\n]+)");
        return match.Success ? match.Groups[1].Value.Split(". Noch nicht")[0].Trim().TrimEnd('.') : "";
    }

    /// <summary>Thread id from a protocol line ("Thread:" or "Thread-ID:", case-insensitive); empty when absent.</summary>
    public static string ThreadKey(string text) =>
        Regex.Match(text, @"\bThread(?:-ID)?[:\s]+([^;\s]+)", RegexOptions.IgnoreCase).Groups[1].Value.TrimEnd('.');

    /// <summary>The "Auftrag:" field of the START line.</summary>
    internal static string AssignmentKey(string text) => Regex.Match(text, @"Auftrag:\s*([^;]+)").Groups[1].Value.Trim();

    /// <summary>
    /// An empty assignment key or a truncated assignment on either side never counts as a match. So
    /// runs with a cut-off "Auftrag:" are only linked through their worktree.
    /// </summary>
    private static bool SameAssignment(DelegationProgress a, DelegationProgress b)
    {
        var key = AssignmentKey(a.Start.Text);
        return a.Project == b.Project && key.Length > 0 && !a.AssignmentTruncated
            && !b.AssignmentTruncated && string.Equals(key, AssignmentKey(b.Start.Text), StringComparison.Ordinal);
    }

    /// <summary>Open runs without a terminal event are marked orphaned when a later finished run in the same project
    /// supersedes them (same assignment or same worktree), or after more than 6 h of silence.</summary>
    public static void ApplyOrphanedRuns(IReadOnlyList<DelegationProgress> runs, DateTime now)
    {
        // Only runs later in the list are considered as successors, so the list order must follow
        // start order.
        for (var i = 0; i < runs.Count; i++)
        {
            var run = runs[i];
            if (!run.IsOpen) continue;
            // A successor must be finished, not orphaned, and in the same project. It must have
            // started no earlier and ended at or after this run's silence reference. It must also
            // share the assignment or the worktree, compared case-insensitively and ignoring
            // trailing slashes.
            var superseded = runs.Skip(i + 1).Any(later =>
                !later.IsOpen && !later.IsOrphaned && later.Project == run.Project && later.Start.Time >= run.Start.Time
                && later.EndTime is { } end && end >= SilenceReference(run)
                && (SameAssignment(run, later) || run.HasWorktree && later.HasWorktree
                    && string.Equals(run.Worktree.TrimEnd('\\', '/'), later.Worktree.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)));
            var silence = now - SilenceReference(run);
            // && binds tighter than ||: a run whose build-output scan is uncertain is orphaned
            // only by supersession. Otherwise, for example, seven hours since its last activity is
            // enough.
            if (superseded || !run.BuildOutputScanUncertain && silence > TimeSpan.FromHours(6)) { run.IsOrphaned = true; run.Phase = "unbekannt"; }
        }
    }

    /// <summary>Blocker resolutions are a strict log contract, not freitext heuristics: a SCHRITT/ENDE carrying
    /// "Blocker gelöst:" names the resolved blocked run's exact thread id in its first field and states the
    /// resolution at that run in the rest. Returns false on any non-marked entry, so ordinary freitext (contains
    /// "Blocker gelöst" in prose) never reaches the strict parser.</summary>
    public static bool TryBlockerResolvedPayload(DelegationEvent entry, out string payload)
    {
        payload = "";
        if (entry.Kind != "SCHRITT" && entry.Kind != "ENDE") return false;
        var marker = BlockerResolvedMarker.Match(entry.Text);
        if (!marker.Success) return false;
        // Everything after the marker, trimmed, becomes the payload. The marker accepts "gelost"
        // or "gelöst" in any case.
        payload = entry.Text[(marker.Index + marker.Length)..].Trim();
        return true;
    }

    /// <summary>Applies marked blocker resolutions: the leading payload tokens (comma- or whitespace-separated) that
    /// name known runs are the resolved ids, the remaining tokens become the note. Only finished runs with a terminal
    /// problem that ended before the entry are resolved. Afterwards a later successful run with the same assignment
    /// resolves blockers that carry no such marker.</summary>
    public static void ApplyBlockerResolutions(IReadOnlyList<DelegationProgress> runs, IReadOnlyList<DelegationEvent> events)
    {
        // Entries are processed in time order, and resolved runs are skipped later, so the
        // earliest matching marker decides the recorded time and note.
        foreach (var entry in events.OrderBy(e => e.Time))
        {
            if (!TryBlockerResolvedPayload(entry, out var payload)) continue;
            var tokens = Regex.Split(payload, @"[\s,]+").Where(t => t.Length > 0).ToArray();
            var ids = new List<string>();
            var consumed = 0;
            // Tokens are consumed only while each names some run. Example: payload "a1, b2 nach
            // Neustart" where a1 and b2 match gives ids [a1, b2] and the note "nach Neustart".
            // Commas inside the note are lost because the tokens are rejoined with spaces.
            while (consumed < tokens.Length && runs.Any(r => r.MatchesResolutionKey(tokens[consumed])))
            {
                ids.Add(tokens[consumed]);
                consumed++;
            }
            // A marked entry whose first token names no run changes nothing.
            if (ids.Count == 0) continue;
            var note = consumed < tokens.Length ? string.Join(" ", tokens.Skip(consumed)) : "";
            // The entry time must be strictly after the run's end, so a marker at the same minute
            // as the end does not resolve it.
            foreach (var run in runs)
                if (!run.IsOpen && !run.BlockerResolved && run.HadTerminalProblem
                    && run.EndTime is { } ended && entry.Time > ended
                    && ids.Any(run.MatchesResolutionKey))
                {
                    run.BlockerResolved = true;
                    run.BlockerResolvedAt = entry.Time;
                    run.BlockerResolvedNote = note;
                }
        }

        // Fallback pass for blockers that received no marker: the first qualifying later run in
        // list order resolves them.
        for (var i = 0; i < runs.Count; i++)
        {
            var run = runs[i];
            if (run.IsOpen || run.BlockerResolved || !run.HadTerminalProblem || run.EndTime is not { } ended) continue;
            // The successor must exit with 0, carry no blocker, start at or after the blocked
            // run's end and end after it.
            var successor = runs.Skip(i + 1).FirstOrDefault(later =>
                !later.IsOpen && !later.IsOrphaned && later.ExitCode == 0 && later.Blocker is null
                && later.Start.Time >= ended && later.EndTime is { } end && end > ended
                && SameAssignment(run, later));
            if (successor is null) continue;
            run.BlockerResolved = true;
            run.BlockerResolvedAt = successor.EndTime;
            run.BlockerResolvedNote = $"Blocker gelöst: gleicher Auftrag später erfolgreich beendet ({successor.EndTime:dd.MM. HH:mm}).";
        }
    }

    public static DelegationProgress CreateRun(DelegationEvent start, int index)
    {
        // Reads "Codex" or "Cursor" followed by a model token and an optional "/level". A level
        // suffix on the model itself overrides the slash form, so "Codex m1-high" gives model "m1"
        // and level "high".
        var agent = Regex.Match(start.Text, @"^(?:Codex|Cursor)\s+([^\s,;/]+)(?:/(low|medium|high|xhigh))?", RegexOptions.IgnoreCase);
        var level = agent.Groups[2].Success ? agent.Groups[2].Value : "unbekannt";
        var model = agent.Success ? agent.Groups[1].Value : "unbekannt";
        var modelLevel = Regex.Match(model, @"-(low|medium|high|xhigh)$");
        if (modelLevel.Success) { level = modelLevel.Groups[1].Value; model = model[..modelLevel.Index]; }
        var folder = Regex.Match(start.Text, @"Protokolle\s+([^;]+)");
        // Unlike AssignmentKey, which stops at the first semicolon, this field runs until ";
        // Arbeitsort", "; Ort:" or "; Protokolle", or to the end of the text.
        var taskField = Regex.Match(start.Text, @"Auftrag:\s*(.*?)(?:;\s*(?:Arbeitsort|Ort:|Protokolle)|$)");
        var task = taskField.Success ? taskField.Groups[1].Value.Trim() : "unbekannt";
        // The display form drops a "# Auftrag: " heading and leading hashes and is cut before the
        // first " ## " section.
        var shortTask = task.Replace("# Auftrag: ", "").TrimStart('#', ' ');
        var marker = shortTask.IndexOf(" ## ", StringComparison.Ordinal);
        if (marker >= 0) shortTask = shortTask[..marker].Trim();
        // Hours and "Stunden" multiply by 60, and anything else counts as minutes. "Zeitgrenze
        // insgesamt: 2 h" gives start plus 120 minutes. Amounts above 10,000, or too large to
        // parse, leave EstimatedEnd null.
        var deadline = Regex.Match(task, @"Zeitgrenze(?:\s+insgesamt)?\s*:?\s*(\d+)\s*(Minuten|min|Stunden|h)\b", RegexOptions.IgnoreCase);
        DateTime? estimated = null;
        if (deadline.Success && int.TryParse(deadline.Groups[1].Value, out var amount) && amount <= 10_000)
            estimated = start.Time.AddMinutes(amount * (deadline.Groups[2].Value.Equals("h", StringComparison.OrdinalIgnoreCase) ||
                deadline.Groups[2].Value.Equals("Stunden", StringComparison.OrdinalIgnoreCase) ? 60 : 1));
        // The index keeps ids distinct when several runs start in the same minute. A task ending
        // in "..." marks the assignment as truncated.
        return new DelegationProgress
        {
            Id = $"{start.Time:yyyyMMddHHmm}-{index}", Start = start, Model = model, Level = level,
            Assignment = shortTask, AssignmentTruncated = task.EndsWith("..."), Worktree = Worktree(start.Text), ProtocolFolder = folder.Success ? folder.Groups[1].Value.Trim() : "",
            IsOriginalTransfer = start.Text.Split(';').Any(field => field.Trim().Equals("UEBERNAHME INS ORIGINAL", StringComparison.OrdinalIgnoreCase)),
            LastActivity = start.Time,
            EstimatedEnd = estimated
        };
    }

    public static void ApplyLog(DelegationProgress run, string log, DateTime modified)
    {
        // Flags are OR-ed so a later log read cannot clear them. Round and exit code take the last
        // matching line.
        run.QuotaLimitConfirmed |= ConfirmsQuotaLimit(log);
        var rounds = Regex.Matches(log, @"(?m)^--- Runde (\d+)\b");
        if (rounds.Count > 0) run.Round = int.Parse(rounds[^1].Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        run.ScriptEnded |= Regex.IsMatch(log, @"(?m)^SKRIPTENDE\s*$");
        // FinishedAt keeps the first log modification time seen after SKRIPTENDE, and LastActivity
        // only moves forward.
        if (run.ScriptEnded) run.FinishedAt ??= modified;
        var exits = Regex.Matches(log, @"(?m)^EXITCODE=(-?\d+)\s*$");
        if (exits.Count > 0) run.ExitCode = int.Parse(exits[^1].Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        if (modified > run.LastActivity) run.LastActivity = modified;
    }

    /// <summary>
    /// A case-insensitive substring test. UpdateState uses the resulting flag to tell a quota stop
    /// apart from a time limit when the exit code is 2.
    /// </summary>
    public static bool ConfirmsQuotaLimit(string text) =>
        text.Contains("hit your usage limit", StringComparison.OrdinalIgnoreCase)
        || text.Contains("out of usage", StringComparison.OrdinalIgnoreCase)
        || text.Contains("Kontingent rot", StringComparison.OrdinalIgnoreCase);

    /// <summary>The count of a "geänderte Dateien N" field (also spelled "geaenderte"), at the start of the text or after a semicolon.</summary>
    internal static int? ChangedFileCount(string text)
    {
        // The field must start the text or follow a semicolon. The digits must be followed by
        // whitespace, by punctuation then whitespace or end, or by the end. "; geänderte Dateien
        // 7." gives 7, while "Dateien 7x" gives null. NumberStyles.None rejects signs, and
        // overflow also yields null.
        var match = Regex.Match(text, @"(?:^|;\s*)ge(?:ae|ä)nderte\s+Dateien\s+([0-9]+)(?=\s|[;,.](?:\s|$)|$)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return match.Success && int.TryParse(match.Groups[1].Value, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var count) ? count : null;
    }

    public static void UpdateState(DelegationProgress run, DateTime now)
    {
        // The first matching condition wins, so orphaned outranks acceptance, resolution, exit
        // codes 2 and 6, and blockers. Remaining finished runs map 0 or null to "fertig" and 1, 3
        // and 4 to specific aborts. Open runs count as running within ten minutes of their silence
        // reference.
        run.State = run.IsOrphaned ? "verwaist (kein ENDE)"
            : run.NeedsAcceptance ? "fertig · Abnahme offen"
            : run.BlockerResolved && !run.IsOpen ? "erledigt · Blocker gelöst"
            : run.ExitCode == 2 && !run.IsOpen ? (run.QuotaLimitConfirmed ? "Hinweis · Kontingent leer" : "Hinweis · Zeitgrenze oder kein Fortschritt")
            : run.ExitCode == 6 && !run.IsOpen ? "Hinweis · Leseauftrag hat Änderungen erkannt"
            : run.Blocker is not null ? (run.IsOpen ? "Blocker" : "abgebrochen · Blocker")
            : !run.IsOpen ? run.ExitCode switch { null or 0 => "fertig", 1 => "abgebrochen · Blocker", 3 => "abgebrochen · Aufruffehler", 4 => "abgebrochen · Kontingent leer", _ => "abgebrochen · Fehler" }
            : run.BuildOutputScanUncertain ? "läuft"
            : now - SilenceReference(run) <= TimeSpan.FromMinutes(10) ? "läuft" : "still seit mehr als 10 Minuten";
    }

    /// <summary>
    /// Trusted activity is used only when it is later than the start. Otherwise the general last
    /// activity stands in.
    /// </summary>
    private static DateTime SilenceReference(DelegationProgress run) =>
        run.LastTrustedActivity > run.Start.Time ? run.LastTrustedActivity : run.LastActivity;

    public static void UpdatePhase(DelegationProgress run, DateTime now, string? logText, DateTime logModified)
    {
        // Phases are only tracked for open runs.
        if (!run.IsOpen) { run.Phase = "unbekannt"; return; }
        var fresh = TimeSpan.FromMinutes(2);
        var inferred = InferPhaseFromLogTail(logText);
        // The order of checks sets priority: log tail, then build output, then source changes.
        // Each counts only if it is no older than the run start and at most two minutes old.
        if (inferred is not null && logModified >= run.Start.Time && now - logModified <= fresh) { run.Phase = inferred; return; }
        if (run.LastBuildOutputActivity >= run.Start.Time && now - run.LastBuildOutputActivity <= fresh) { run.Phase = "baut"; return; }
        if (run.LastSourceActivity >= run.Start.Time && now - run.LastSourceActivity <= fresh) { run.Phase = "schreibt"; return; }
        run.Phase = run.State == "läuft" ? "wartet" : "unbekannt";
    }

    private static string? InferPhaseFromLogTail(string? logText)
    {
        if (string.IsNullOrEmpty(logText)) return null;
        // Only the last 12,000 characters and 40 non-empty lines are inspected, newest first. A
        // test pattern on a line wins over a build pattern on the same line.
        var tail = logText.Length <= 12_000 ? logText : logText[^12_000..];
        var lines = tail.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).TakeLast(40).ToArray();
        for (var i = lines.Length - 1; i >= 0; i--)
        {
            var line = lines[i];
            if (Regex.IsMatch(line, @"dotnet\s+test\b|Passed!|Bestanden|Test Run Successful|test ausgef", RegexOptions.IgnoreCase)) return "testet";
            if (Regex.IsMatch(line, @"dotnet\s+build\b|MSBuild version|wird kompiliert|Build succeeded", RegexOptions.IgnoreCase)) return "baut";
        }
        return null;
    }
}

/// <summary>Bounds for scanning the build output folders of delegation runs.</summary>
public sealed class BuildOutputScanLimits
{
    /// <summary>
    /// Init-only caps with defaults, so a caller can override single limits through an object
    /// initializer.
    /// </summary>
    public int MaxOutputRoots { get; init; } = 32;

    public int MaxDirectories { get; init; } = 1200;
    public int MaxFiles { get; init; } = 2500;
    public int MaxDepth { get; init; } = 12;
    public int LeafFoldersToScan { get; init; } = 48;
    /// <summary>
    /// One shared instance carries the default values.
    /// </summary>
    public static BuildOutputScanLimits Default { get; } = new();
}
