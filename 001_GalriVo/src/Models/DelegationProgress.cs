/*
 * Models agent delegation runs for display. DelegationRunTiming formats durations and derives a
 * typical duration span for each open run from comparable completed runs. DelegationProgress holds
 * one run's start event, mutable status fields and computed display strings and flags.
 * ApplyExperience must run over the full run list before the end-timing text of open runs is read,
 * because it writes TypicalDurationLow/High and ExperienceSampleCount. AsOf must be set for any
 * elapsed-time output, since a default AsOf suppresses it. DelegationSnapshot bundles the runs
 * with the day's events, counts of unreadable lines and unidentified starts, and errors.
 */
using System.IO;
using System.Text.RegularExpressions;
using GalriVo.Services;

namespace GalriVo.Models;

/// <summary>Zeit-Zusammenfassungen für Agentenläufe.</summary>
public static class DelegationRunTiming
{
    /// <summary>
    /// Negative spans are clamped to zero and the result is floored to whole minutes, so 59 s gives
    /// "unter 1 min", 45 min gives "45 min", 120 min gives "2 h" and 125 min gives "2 h 05 min".
    /// </summary>
    public static string FormatDuration(TimeSpan span)
    {
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;
        var minutes = (int)Math.Floor(span.TotalMinutes);
        if (minutes < 1) return "unter 1 min";
        var hours = minutes / 60;
        var rest = minutes % 60;
        if (hours == 0) return $"{minutes} min";
        return rest == 0 ? $"{hours} h" : $"{hours} h {rest:D2} min";
    }

    public static string FormatDurationRange(TimeSpan low, TimeSpan high)
    {
        // The bounds are swapped when reversed, so argument order does not matter.
        if (low > high) (low, high) = (high, low);
        // If both bounds format to the same text, such as 10 min 20 s and 10 min 50 s both giving
        // "10 min", a single value is returned instead of "10 min–10 min".
        if (FormatDuration(low) == FormatDuration(high)) return FormatDuration(low);
        return $"{FormatDuration(low)}–{FormatDuration(high)}";
    }

    /// <summary>Normaler Abschluss fuer Erfahrungswerte (kein Exit-Code, Exit 0 oder Exit 5).</summary>
    public static bool IsRegularCompletion(DelegationProgress run)
    {
        // Open, orphaned and blocked runs never count. Among the rest, only a missing exit code, 0
        // or 5 qualifies, so codes such as 2 or 6 are excluded from the experience values.
        if (run.IsOpen || run.IsOrphaned) return false;
        if (run.Blocker is not null) return false;
        return run.ExitCode is null or 0 or 5;
    }

    /// <summary>Setzt pro offenem Lauf Low/High/count nur aus abgeschlossenen <paramref name="allRuns"/>.</summary>
    public static void ApplyExperience(IReadOnlyList<DelegationProgress> allRuns)
    {
        // Only open runs are written. Each one is reset first, so values from an earlier call do
        // not survive when fewer samples qualify now.
        foreach (var run in allRuns.Where(r => r.IsOpen))
        {
            run.TypicalDurationLow = null;
            run.TypicalDurationHigh = null;
            run.ExperienceSampleCount = 0;
            // Comparable runs share Who, Model, Level (case-insensitive) and AccessKind, and
            // completed regularly. They must also have ended no later than this run's start and
            // strictly after their own start, which drops zero and negative durations. The sort is
            // ascending because Quartile needs sorted input.
            var spans = allRuns
                .Where(p => p != run
                            && p.Who == run.Who
                            && p.Model == run.Model
                            && string.Equals(p.Level, run.Level, StringComparison.OrdinalIgnoreCase)
                            && p.AccessKind == run.AccessKind
                            && IsRegularCompletion(p)
                            && p.EndTime is { } end && end <= run.Start.Time && end > p.Start.Time)
                .Select(p => p.EndTime!.Value - p.Start.Time)
                .OrderBy(d => d.Ticks)
                .ToList();
            run.ExperienceSampleCount = spans.Count;
            // With fewer than three samples the span stays null. Exactly three samples use the
            // minimum and maximum, and four or more use interpolated quartiles.
            if (spans.Count >= 3)
            {
                run.TypicalDurationLow = spans.Count == 3 ? spans[0] : Quartile(spans, 0.25);
                run.TypicalDurationHigh = spans.Count == 3 ? spans[^1] : Quartile(spans, 0.75);
            }
        }
    }

    /// <summary>
    /// Linear interpolation between neighbouring sorted values. For 10, 20, 30 and 40 min with q
    /// 0.25, pos is 0.75, so the result is 0.25×10 + 0.75×20 = 17.5 min. With q 0.75, pos is 2.25,
    /// giving 32.5 min.
    /// </summary>
    private static TimeSpan Quartile(List<TimeSpan> sorted, double q)
    {
        if (sorted.Count == 0) return TimeSpan.Zero;
        if (sorted.Count == 1) return sorted[0];
        var pos = (sorted.Count - 1) * q;
        var lo = (int)Math.Floor(pos);
        var hi = (int)Math.Ceiling(pos);
        if (lo == hi) return sorted[lo];
        var fraction = pos - lo;
        return TimeSpan.FromTicks((long)(sorted[lo].Ticks * (1 - fraction) + sorted[hi].Ticks * fraction));
    }
}

public sealed partial class DelegationProgress
{
    public required string Id { get; init; }
    public required DelegationEvent Start { get; init; }
    public string Project => Start.Project;
    public string Who => Start.Who;
    public string Model { get; init; } = "unbekannt";
    public string Level { get; init; } = "unbekannt";
    /// <summary>
    /// Only the first ';'-separated segment of Start.Text is searched, for a comma followed by one
    /// of the keywords. Matching is case-insensitive, so "Readonly" and "LESEN" both give "Lesen".
    /// With no match the group is empty and the result is "unbekannt". ApplyExperience groups by
    /// this value, and the regex is evaluated on every access.
    /// </summary>
    public string AccessKind => Regex.Match(Start.Text.Split(';')[0], @",\s*(ReadOnly|Implement|Schreiben|Lesen|Übernahme|Uebernahme)\b", RegexOptions.IgnoreCase)
        .Groups[1].Value.ToLowerInvariant() switch
    {
        "readonly" or "lesen" => "Lesen",
        "implement" or "schreiben" => "Schreiben",
        "übernahme" or "uebernahme" => "Übernahme",
        _ => "unbekannt"
    };
    /// <summary>
    /// Empty and "unbekannt" parts are dropped. If both are unknown the result is empty, and
    /// Summary then omits the line.
    /// </summary>
    public string ModelLevel => string.Join(" / ", new[] { Model, Level }.Where(s => s.Length > 0 && s != "unbekannt"));
    public string Assignment { get; init; } = "unbekannt";
    public bool AssignmentTruncated { get; init; }
    public bool QuotaLimitConfirmed { get; set; }
    public bool IsOriginalTransfer { get; init; }
    public string Worktree { get; init; } = "";
    public int? Round { get; set; }
    public int? ExitCode { get; set; }
    public bool ScriptEnded { get; set; }
    public bool IsOrphaned { get; set; }
    public bool WorktreeRemoved { get; set; }
    public DateTime? FinishedAt { get; set; }
    public DelegationEvent? End { get; set; }
    public DelegationEvent? Blocker { get; set; }
    public bool BlockerResolved { get; set; }
    public DateTime? BlockerResolvedAt { get; set; }
    public DateTime LastActivity { get; set; }
    public string LogPath { get; set; } = "";
    public DateTime LastSourceActivity { get; set; }
    public DateTime LastBuildOutputActivity { get; set; }
    public DateTime LastTrustedActivity { get; set; }
    public bool BuildOutputScanUncertain { get; set; }
    public int? ReportedChangedFileCount { get; set; }
    public DateTime? EstimatedEnd { get; init; }
    public DateTime AsOf { get; set; }
    /// <summary>Untere Schaetzung (25 %-Quartil) aus abgeschlossenen Laeufen selber Stufe.</summary>
    public TimeSpan? TypicalDurationLow { get; set; }
    /// <summary>Obere Schaetzung (75 %-Quartil) aus abgeschlossenen Laeufen selber Stufe.</summary>
    public TimeSpan? TypicalDurationHigh { get; set; }
    public bool HasExperienceSpan => TypicalDurationLow.HasValue && TypicalDurationHigh.HasValue;
    /// <summary>Anzahl abgeschlossener Laeufe mit derselben Model/Level/Rolle/Zugriffsart.</summary>
    public int ExperienceSampleCount { get; set; }
    public string Phase { get; set; } = "unbekannt";
    public string State { get; set; } = "läuft";
    public string StateDisplay => Phase is "unbekannt" or "" ? State : $"{State} · {Phase}";
    public string ExitHint => ExitCode.HasValue ? $"Technischer Brücken-Code: {ExitCode}" : "";
    public string StateToolTip => BlockerResolvedNote.Length > 0 ? BlockerResolvedNote : ExitHint;
    public string SourceHint { get; set; } = "";
    /// <summary>
    /// A run stays open until an end event arrives, the script ends or it is marked orphaned.
    /// </summary>
    public bool IsOpen => End is null && !ScriptEnded && !IsOrphaned;
    public bool HasWorktree => Worktree.Length > 0;
    public bool IsIdentified => HasWorktree || Start.Text.Contains("Ort: kein Worktree", StringComparison.OrdinalIgnoreCase);
    /// <summary>Exit 5: Antwort gekommen, Annahme nötig — nicht „fehlgeschlagen“.</summary>
    public bool NeedsAcceptance => !IsOpen && !IsOrphaned && ExitCode == 5;
    /// <summary>
    /// This covers any nonzero exit code, a blocker, or an open run whose State has left "läuft".
    /// Orphaned runs and exit-5 runs are excluded. Exit codes 2 and 6 count here but are filtered
    /// out again by IsNotice.
    /// </summary>
    public bool HadTerminalProblem =>
        !IsOrphaned
        && !NeedsAcceptance
        && ((ExitCode.HasValue && ExitCode.Value != 0) || Blocker is not null || (IsOpen && State != "läuft"));
    /// <summary>Exit 2/6: Hinweis, nicht als Fehler (rot).</summary>
    public bool IsNotice => !IsOpen && !IsOrphaned && !BlockerResolved && ExitCode is 2 or 6;
    /// <summary>
    /// A problem stays current while the run is open, while AsOf is unset, or for 24 hours after
    /// EndTime. A run that ended 25 hours before AsOf is no longer current and becomes muted. A
    /// closed run without any EndTime is not current once AsOf is set.
    /// </summary>
    public bool IsCurrentProblem =>
        HadTerminalProblem
        && !BlockerResolved
        && !IsNotice
        && (IsOpen || AsOf == default || (EndTime is { } end && (AsOf - end) <= TimeSpan.FromHours(24)));
    public bool IsMuted => IsOrphaned || (HadTerminalProblem && !IsCurrentProblem && !IsNotice);
    public bool IsWarning => IsCurrentProblem;
    public bool ShowBlockerLine => Blocker is not null && IsCurrentProblem;
    public bool ShowBlockerResolvedLine => BlockerResolved && BlockerResolvedNote.Length > 0;
    public string BlockerResolvedNote { get; set; } = "";
    /// <summary>
    /// The end event's time takes precedence over FinishedAt.
    /// </summary>
    public DateTime? EndTime => End?.Time ?? FinishedAt;
    public string StartDisplay => IsOpen && AsOf != default
        ? $"läuft seit {DelegationRunTiming.FormatDuration(AsOf - Start.Time)}"
        : $"seit {Start.Time:dd.MM. HH:mm}";

    /// <summary>
    /// Cases are checked in priority order: orphaned, closed with or without an end time, no AsOf
    /// (empty text, so HasEndTimingLine is false), estimated end, experience span, few samples, and
    /// finally unknown.
    /// </summary>
    private string BuildEndTiming()
    {
        if (IsOrphaned) return "Ende unbekannt · kein ENDE protokolliert";
        if (!IsOpen)
        {
            if (EndTime is not { } end) return "Ende unbekannt";
            return $"Ende {end:dd.MM. HH:mm} · Dauer {DelegationRunTiming.FormatDuration(end - Start.Time)}";
        }
        if (AsOf == default) return "";
        if (EstimatedEnd is { } est)
        {
            if (AsOf > est) return "über Zeitgrenze seit " + DelegationRunTiming.FormatDuration(AsOf - est);
            return $"Zeitgrenze {est:dd.MM. HH:mm}";
        }
        // With low 20 min and high 40 min, an elapsed time of 10 min shows the typical range, 30
        // min shows "im üblichen Rahmen" and 50 min shows "länger als üblich".
        if (HasExperienceSpan && TypicalDurationLow is { } low && TypicalDurationHigh is { } high)
        {
            var elapsed = AsOf - Start.Time;
            var typical = $"üblich {DelegationRunTiming.FormatDurationRange(low, high)} (aus {ExperienceSampleCount} Läufen dieser Stufe)";
            if (elapsed > high) return "länger als üblich – Restdauer nicht bestimmbar";
            if (elapsed >= low) return "im üblichen Rahmen";
            return typical;
        }
        // One or two samples produce this notice, because ApplyExperience needs three for a span.
        // Zero samples fall through to "Ende unbekannt".
        if (ExperienceSampleCount > 0 && ExperienceSampleCount < 3)
            return "noch kein Erfahrungswert für diese Stufe";
        return "Ende unbekannt";
    }
    public string EndTimingDisplay => BuildEndTiming();
    public string EndDisplay => EndTimingDisplay;
    public string RoundDisplay => Round is { } r ? $"Runde {r}" : "";
    public string ActivityDisplay => $"{LastActivity:dd.MM. HH:mm:ss}" + (LatestFile is { Length: > 0 } && LatestFile != "unbekannt" ? $" · {LatestFile}" : "");
    public string LatestFile { get; set; } = "unbekannt";
    public List<string> ChangedFiles { get; set; } = [];
    /// <summary>
    /// A count reported at completion takes precedence. Transfer copies cannot be counted, and
    /// otherwise ChangedFiles is counted.
    /// </summary>
    public string FilesDisplay => ReportedChangedFileCount is { } n
        ? $"{n} geänderte Dateien (Abschluss)"
        : IsOriginalTransfer ? "Dateizahl unbekannt (Übernahmekopie)"
        : $"{ChangedFiles.Count} Dateien seit Start (Dateizeit)";
    public string RecentFilesDisplay => string.Join(" · ", ChangedFiles.Take(5));
    public string CardKind => "Agentenlauf · nur Anzeige";
    public string Title => Assignment == "unbekannt" ? Project : Assignment;
    /// <summary>
    /// Empty lines, such as an empty ModelLevel or the missing removal note, are filtered out
    /// before joining.
    /// </summary>
    public string Summary => string.Join("\n", new[]
    {
        $"{Project} · {Who}",
        ModelLevel,
        StateDisplay,
        StartDisplay,
        EndTimingDisplay,
        BlockerResolvedNote.Length > 0 ? BlockerResolvedNote : "",
        WorktreeRemoved ? "Arbeitsort entfernt" : "",
        "Lebenszeichen " + ActivityDisplay
    }.Where(s => s.Length > 0));
    public string ProtocolFolder { get; init; } = "";
    /// <summary>
    /// Comparison is case-insensitive against every key from ResolutionKeys.
    /// </summary>
    public bool MatchesResolutionKey(string id) =>
        ResolutionKeys().Any(key => string.Equals(key, id, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Keys are produced lazily and may repeat. The first is the worktree folder name with trailing
    /// separators trimmed, so "C:\wt\abc\" yields "abc". Then thread keys from the start, end and
    /// blocker texts follow, skipping absent texts and empty keys.
    /// </summary>
    public IEnumerable<string> ResolutionKeys()
    {
        if (Worktree.Length > 0)
        {
            var folder = Path.GetFileName(Worktree.TrimEnd('\\', '/'));
            if (folder.Length > 0) yield return folder;
        }
        foreach (var text in new[] { Start.Text, End?.Text, Blocker?.Text })
        {
            if (text is null) continue;
            var key = DelegationLineParser.ThreadKey(text);
            if (key.Length > 0) yield return key;
        }
    }
    public bool HasRound => Round.HasValue;
    public bool HasEndTimingLine => EndTimingDisplay.Length > 0;
    public bool HasEstimatedEnd => EstimatedEnd.HasValue;
    public bool HasLog => LogPath.Length > 0;
    public bool HasProtocols => ProtocolFolder.Length > 0;
    public bool ShowProgressBar => IsOpen;
    public bool HasProgressBasis => IsOpen && EstimatedEnd.HasValue;
    /// <summary>
    /// This is true for a running open run without an estimated end, even when an experience span
    /// exists.
    /// </summary>
    public bool ProgressIsIndeterminate => IsOpen && !HasProgressBasis && State == "läuft";
    /// <summary>Zeitgrenze überschritten oder <see cref="State"/> beginnt mit „still“.</summary>
    public bool ProgressIsWarning => ProgressOverrun();
    /// <summary>
    /// The value is 0 for a "still" state or when there is no basis. Otherwise it is
    /// elapsed/baseline clamped to 0..1: start 10:00, estimated end 12:00 and AsOf 11:30 give 0.75.
    /// </summary>
    public double ProgressValue
    {
        get
        {
            var basis = ProgressBasis();
            if (State.StartsWith("still", StringComparison.Ordinal) || basis is null || basis.Value.baseline <= TimeSpan.Zero)
                return 0;
            return Math.Clamp(basis.Value.elapsed.TotalSeconds / basis.Value.baseline.TotalSeconds, 0, 1);
        }
    }
    public string ProgressCaption => BuildProgressCaption();

    /// <summary>
    /// A basis exists only for an open run with AsOf set and an EstimatedEnd after Start. The
    /// experience span is never used as a basis.
    /// </summary>
    private (TimeSpan elapsed, TimeSpan baseline)? ProgressBasis()
    {
        if (!IsOpen || AsOf == default) return null;
        var elapsed = AsOf - Start.Time;
        if (EstimatedEnd is { } est)
        {
            var baseline = est - Start.Time;
            if (baseline > TimeSpan.Zero) return (elapsed, baseline);
        }
        return null;
    }

    /// <summary>
    /// A "still" state counts as an overrun even without a basis.
    /// </summary>
    private bool ProgressOverrun()
    {
        if (!IsOpen) return false;
        if (State.StartsWith("still", StringComparison.Ordinal)) return true;
        var basis = ProgressBasis();
        return basis is not null && basis.Value.elapsed > basis.Value.baseline;
    }

    /// <summary>
    /// The "still" state is checked before the basis. Percentages are clamped, so a run past its
    /// deadline shows 100 %, and the 11:30 example above shows "etwa 75 %".
    /// </summary>
    private string BuildProgressCaption()
    {
        var basis = ProgressBasis();
        if (State.StartsWith("still", StringComparison.Ordinal)) return "still · keine aktuellen Lebenszeichen";
        if (basis is not null)
        {
            var pct = basis.Value.baseline <= TimeSpan.Zero
                ? 100
                : (int)Math.Round(Math.Clamp(basis.Value.elapsed.TotalSeconds / basis.Value.baseline.TotalSeconds, 0, 1) * 100);
            return $"etwa {pct} % der Zeitgrenze";
        }
        if (HasExperienceSpan) return "läuft · Dauer nur als Spanne, kein Fortschrittsmaß";
        return ProgressIsIndeterminate ? "läuft · Dauer nicht abschätzbar" : "";
    }
}

/// <summary>
/// An immutable result bundling the runs with the day's events, the counts of unreadable lines and
/// unidentified starts, and the error texts.
/// </summary>
public sealed record DelegationSnapshot(
    IReadOnlyList<DelegationProgress> Runs,
    IReadOnlyList<DelegationEvent> TodayEvents,
    int UnreadableLines,
    int UnidentifiedStarts,
    IReadOnlyList<string> Errors);
