/*
 * Builds a token-usage report for Claude Code and Codex from scanned consumption rows and stored
 * limit snapshots. Build runs the pipeline: it decides per provider whether logs were found and
 * makes one status line per provider from its newest snapshot. It then computes four calibrations
 * that relate weighted tokens to percent of a limit, and builds table rows for the chosen period
 * mode, optionally appending a Cursor row from a CSV total. All numbers, dates and month names are
 * formatted with German culture, and weighted totals come from AgentUsageWeights.Weighted.
 * ReconstructFiveHourWindows and SumForModelInRange are public helpers that can also be called on
 * their own.
 */
namespace GalriVo.Services;

public static class AgentUsageReport
{
    /// <summary>
    /// All number and date formatting in this class goes through this culture, so decimals use a
    /// comma and thousands a period, e.g. 1,5 Mio.
    /// </summary>
    private static readonly System.Globalization.CultureInfo De =
        System.Globalization.CultureInfo.GetCultureInfo("de-DE");

    public static AgentUsageFullReport Build(
        AgentTokenScanResult scan,
        IReadOnlyList<ClaudeLimitSnapshot> claudeSnapshots,
        int claudeSnapshotsSkipped,
        AgentUsagePeriodMode periodMode,
        long? cursorTokensTotal = null,
        string? cursorPeriodHint = null)
    {
        var rows = scan.Rows;
        // The message is "" when the provider has at least one row; the status builders treat any
        // non-empty message as "no logs" and skip the snapshots.
        var claudeEmpty = BuildEmptyMessage(scan.ClaudeProjectsPath, rows.Any(r => r.Provider == AgentUsageProvider.ClaudeCode), scan.ClaudeFilesChecked);
        var codexEmpty = BuildEmptyMessage(scan.CodexSessionsPath, rows.Any(r => r.Provider == AgentUsageProvider.Codex), scan.CodexFilesChecked);
        var hasRows = rows.Count > 0;
        var statuses = new List<AgentUsageProviderStatus>
        {
            BuildClaudeStatus(claudeSnapshots, claudeEmpty),
            BuildCodexStatus(scan.CodexLimitSnapshots, codexEmpty),
        };
        // Always four lines in fixed order (Claude 5 h, Claude week, Codex 5 h, Codex week); each
        // maps its snapshot type onto the shared LimitPoint shape.
        var calibration = new List<AgentUsageCalibrationLine>
        {
            Calibrate(claudeSnapshots.Select(s => new LimitPoint(s.ZeitUtc, s.FuenfStdProzent, s.FuenfStdRuecksetzungUtc)).ToList(), AgentUsageProvider.ClaudeCode, rows, "5 Std."),
            Calibrate(claudeSnapshots.Select(s => new LimitPoint(s.ZeitUtc, s.WocheProzent, s.WocheRuecksetzungUtc)).ToList(), AgentUsageProvider.ClaudeCode, rows, "Woche"),
            Calibrate(scan.CodexLimitSnapshots.Select(s => new LimitPoint(s.ZeitUtc, s.PrimaryUsedPercent, s.PrimaryResetsAtUtc)).ToList(), AgentUsageProvider.Codex, rows, "5 Std."),
            Calibrate(scan.CodexLimitSnapshots.Select(s => new LimitPoint(s.ZeitUtc, s.SecondaryUsedPercent, s.SecondaryResetsAtUtc)).ToList(), AgentUsageProvider.Codex, rows, "Woche"),
        };
        var tableRows = BuildTableRows(rows, periodMode, claudeSnapshots, scan.CodexLimitSnapshots);
        // Only a positive total adds a row; null or zero adds none. The total fills both the raw
        // and weighted columns, with cache, output and count at 0. It is flagged as a sum row and
        // appended after the rows of any period mode.
        if (cursorTokensTotal is > 0)
        {
            var label = cursorPeriodHint ?? "CSV-Import";
            tableRows.Add(new AgentUsageTableRow(label, "Cursor (aus CSV)", "—", cursorTokensTotal.Value, 0, 0,
                cursorTokensTotal.Value, 0, true, null));
        }

        return new AgentUsageFullReport(statuses, calibration, tableRows, periodMode, !hasRows, claudeEmpty, codexEmpty);
    }

    private static string BuildEmptyMessage(string path, bool hasRows, int filesChecked) =>
        hasRows ? "" : $"Keine Protokolle gefunden unter {path} ({filesChecked} Dateien geprüft)";

    /// <summary>
    /// Example: 2_345_678 gives "2,3 Mio.", 1_500 gives "1,5 Tsd.", 999 gives "999"; negative
    /// values fall through to the plain N0 branch.
    /// </summary>
    public static string FormatTokens(long n)
    {
        if (n >= 1_000_000) return (n / 1_000_000.0).ToString("N1", De) + " Mio.";
        if (n >= 1_000) return (n / 1_000.0).ToString("N1", De) + " Tsd.";
        return n.ToString("N0", De);
    }

    /// <summary>
    /// Math.Round uses midpoint-to-even here, so 2.5 becomes 2 before formatting.
    /// </summary>
    public static string FormatWeighted(double n) => FormatTokens((long)Math.Round(n));

    private static AgentUsageProviderStatus BuildClaudeStatus(IReadOnlyList<ClaudeLimitSnapshot> snaps, string emptyMsg)
    {
        // A provider without rows reports the empty message even if snapshots exist; in these
        // early returns Claude's plan defaults to "Pro".
        if (!string.IsNullOrEmpty(emptyMsg))
            return new AgentUsageProviderStatus("Claude Code", "Pro", emptyMsg);
        var last = snaps.OrderByDescending(s => s.ZeitUtc).FirstOrDefault();
        if (last is null)
            return new AgentUsageProviderStatus("Claude Code", "Pro", "Noch kein Prozentstand gespeichert");
        var stand = last.ZeitUtc.ToLocalTime().ToString("dd.MM. HH:mm", De);
        var f = FormatPercentLine(last.FuenfStdProzent, last.FuenfStdRuecksetzungUtc, false);
        var w = FormatPercentLine(last.WocheProzent, last.WocheRuecksetzungUtc, true);
        return new AgentUsageProviderStatus("Claude Code", last.Plan, $"Claude Code · {last.Plan} · 5 Std.: {f} · Woche: {w} · Stand {stand}");
    }

    private static AgentUsageProviderStatus BuildCodexStatus(IReadOnlyList<CodexRateLimitSnapshot> snaps, string emptyMsg)
    {
        if (!string.IsNullOrEmpty(emptyMsg))
            return new AgentUsageProviderStatus("Codex", "", emptyMsg);
        var last = snaps.OrderByDescending(s => s.ZeitUtc).FirstOrDefault();
        if (last is null)
            return new AgentUsageProviderStatus("Codex", "", "Noch kein Prozentstand gespeichert");
        var stand = last.ZeitUtc.ToLocalTime().ToString("dd.MM. HH:mm", De);
        // An empty or missing plan type from the snapshot is shown as "plus".
        var planType = string.IsNullOrEmpty(last.PlanType) ? "plus" : last.PlanType;
        var f = FormatPercentLine(last.PrimaryUsedPercent, last.PrimaryResetsAtUtc, false);
        var w = FormatPercentLine(last.SecondaryUsedPercent, last.SecondaryResetsAtUtc, true);
        return new AgentUsageProviderStatus("Codex", planType, $"Codex · {planType} · 5 Std.: {f} · Woche: {w} · Stand {stand}");
    }

    /// <summary>
    /// Percent is rounded to whole numbers. The 5-hour style shows only the reset time, the week
    /// style date and time. Example: 42.6 with a local reset at 18:30 gives "43 % (zurück um
    /// 18:30)".
    /// </summary>
    private static string FormatPercentLine(double pct, DateTime? resetUtc, bool weekStyle)
    {
        var pctLabel = pct.ToString("N0", De) + " %";
        if (resetUtc is null)
            return pctLabel;
        var reset = resetUtc.Value.ToLocalTime();
        var fmt = weekStyle ? reset.ToString("dd.MM. HH:mm", De) : reset.ToString("HH:mm", De);
        return weekStyle
            ? pctLabel + " (zurück am " + fmt + ")"
            : pctLabel + " (zurück um " + fmt + ")";
    }

    private sealed record LimitPoint(DateTime ZeitUtc, double Percent, DateTime? ResetUtc);

    /// <summary>
    /// Estimates weighted tokens per 1 % of a limit. Points without a reset time are dropped and
    /// the rest are sorted by time. Each adjacent pair in the same window that rose at least 2
    /// points yields weighted use between them divided by the rise. Example: 10 % then 15 %, with
    /// 50,000 weighted tokens in between, gives 10,000 per 1 %.
    /// </summary>
    private static AgentUsageCalibrationLine Calibrate(
        List<LimitPoint> points,
        AgentUsageProvider provider,
        IReadOnlyList<AgentUsageConsumptionRow> rows,
        string limitArt)
    {
        var anbieter = provider == AgentUsageProvider.ClaudeCode ? "Claude Code" : "Codex";
        var ordered = points.Where(p => p.ResetUtc is not null).OrderBy(p => p.ZeitUtc).ToList();
        // Counts every stored point, including those without a reset time; it is only shown in the
        // "too few" message.
        var gestempelte = points.Count;
        var deltas = new List<double>();

        for (var i = 1; i < ordered.Count; i++)
        {
            var a = ordered[i - 1];
            var b = ordered[i];
            // A different reset time means the window rolled over between the two points, so their
            // percent difference does not measure consumption.
            if (a.ResetUtc != b.ResetUtc)
                continue;
            var pctDelta = b.Percent - a.Percent;
            if (pctDelta < 2.0)
                continue;
            var verbrauch = SumWeighted(rows, provider, a.ZeitUtc, b.ZeitUtc);
            if (pctDelta > 0)
                deltas.Add(verbrauch / pctDelta);
        }

        if (deltas.Count < 1)
        {
            return new AgentUsageCalibrationLine(
                anbieter, limitArt,
                $"Noch zu wenige Messpunkte ({gestempelte} gespeichert, mindestens zwei im selben Fenster mit +2 % nötig)",
                null, 0, null, null, null);
        }

        deltas.Sort();
        // With an even count this takes the upper middle value, e.g. index 2 of four sorted
        // ratios.
        var median = deltas[deltas.Count / 2];
        var min = deltas.Min();
        var max = deltas.Max();
        // The raw-to-weighted ratio over the whole span from the first to the last ordered point
        // turns the weighted median into raw tokens. Example: median 10,000 and ratio 1.5 give
        // 1,500,000 raw for 100 %, shown as "1,5 Mio. roh / 1,0 Mio. gewichtet".
        var rawPerWeighted = WeightedToRawRatio(rows, provider, ordered.First().ZeitUtc, ordered.Last().ZeitUtc);
        var inRoh = (long)(median * 100 * rawPerWeighted);
        var hint = $"100 % ≈ {FormatTokens(inRoh)} roh / {FormatWeighted(median * 100)} gewichtet";
        return new AgentUsageCalibrationLine(
            anbieter, limitArt, $"Kalibrierung {limitArt}: Median {FormatWeighted(median)} je 1 % ({deltas.Count} Paare, Spanne {FormatWeighted(min)}–{FormatWeighted(max)})",
            median, deltas.Count, min, max, hint);
    }

    private static double WeightedToRawRatio(IReadOnlyList<AgentUsageConsumptionRow> rows, AgentUsageProvider p, DateTime from, DateTime to)
    {
        var sample = rows.Where(r => r.Provider == p && r.ZeitUtc > from && r.ZeitUtc <= to).ToList();
        var raw = sample.Sum(r => r.TotalRaw);
        var w = sample.Sum(AgentUsageWeights.Weighted);
        // With no weighted tokens in range the ratio falls back to 1.0, so raw equals weighted.
        return w > 0 ? raw / w : 1.0;
    }

    /// <summary>
    /// The range is open at the start and closed at the end, so a row stamped exactly at a shared
    /// snapshot time counts in only one of two adjacent pairs.
    /// </summary>
    private static double SumWeighted(IReadOnlyList<AgentUsageConsumptionRow> rows, AgentUsageProvider p, DateTime from, DateTime to)
        => rows.Where(r => r.Provider == p && r.ZeitUtc > from && r.ZeitUtc <= to).Sum(AgentUsageWeights.Weighted);

    /// <summary>
    /// Current modes keep only the newest window. PreviousWeeks skips the current week and keeps up
    /// to eight older ones, and an unrecognised mode yields an empty table.
    /// </summary>
    private static List<AgentUsageTableRow> BuildTableRows(
        IReadOnlyList<AgentUsageConsumptionRow> rows,
        AgentUsagePeriodMode mode,
        IReadOnlyList<ClaudeLimitSnapshot> claudeSnaps,
        IReadOnlyList<CodexRateLimitSnapshot> codexSnaps) => mode switch
    {
        AgentUsagePeriodMode.CurrentFiveHour => BuildWindowRows(rows, GetFiveHourWindows(rows, claudeSnaps, codexSnaps).Take(1).ToList(), estimated: false),
        AgentUsagePeriodMode.CurrentWeek => BuildWindowRows(rows, GetWeekWindows(rows, claudeSnaps, codexSnaps).Take(1).ToList(), estimated: false),
        AgentUsagePeriodMode.PreviousWeeks => BuildWindowRows(rows, GetWeekWindows(rows, claudeSnaps, codexSnaps).Skip(1).Take(8).ToList(), estimated: false),
        AgentUsagePeriodMode.CalendarMonths => BuildMonthRows(rows),
        AgentUsagePeriodMode.EstimatedFiveHourPerWeek => BuildEstimatedFiveHourRows(rows),
        _ => new List<AgentUsageTableRow>(),
    };

    private sealed record TimeWindow(string Label, DateTime StartUtc, DateTime EndUtc, string? Hinweis);

    private static List<TimeWindow> GetFiveHourWindows(
        IReadOnlyList<AgentUsageConsumptionRow> rows,
        IReadOnlyList<ClaudeLimitSnapshot> claudeSnaps,
        IReadOnlyList<CodexRateLimitSnapshot> codexSnaps)
    {
        // With no stored 5-hour reset from either provider, the CurrentFiveHour table has no rows.
        var resetUtc = FindLatestFiveHourReset(claudeSnaps, codexSnaps);
        if (resetUtc is null) return new List<TimeWindow>();
        var r = resetUtc.Value;
        var start = r.AddHours(-5);
        // The window ends at the latest reset across both providers and starts five hours earlier.
        return new List<TimeWindow> { new($"5 Std. · {start.ToLocalTime():dd.MM. HH:mm}–{r.ToLocalTime():HH:mm}", start, r, null) };
    }

    private static DateTime? FindLatestFiveHourReset(
        IReadOnlyList<ClaudeLimitSnapshot> claudeSnaps,
        IReadOnlyList<CodexRateLimitSnapshot> codexSnaps)
    {
        DateTime? best = null;
        foreach (var s in claudeSnaps)
            if (s.FuenfStdRuecksetzungUtc is { } d && (best is null || d > best)) best = d;
        foreach (var s in codexSnaps)
            if (s.PrimaryResetsAtUtc is { } d && (best is null || d > best)) best = d;
        return best;
    }

    private static List<TimeWindow> GetWeekWindows(
        IReadOnlyList<AgentUsageConsumptionRow> rows,
        IReadOnlyList<ClaudeLimitSnapshot> claudeSnaps,
        IReadOnlyList<CodexRateLimitSnapshot> codexSnaps)
    {
        var windows = new List<TimeWindow>();
        var latestReset = FindLatestWeekReset(claudeSnaps, codexSnaps);
        string? hint = null;
        if (latestReset is null)
        {
            // Without any stored weekly reset, the end of the current local week (the coming Monday)
            // is used as the boundary, and the first window is marked as estimated.
            latestReset = GetMondayLocalStart(DateTime.UtcNow).AddDays(7);
            hint = "Wochengrenze geschätzt";
        }

        // Nine back-to-back seven-day windows step back from the boundary; index 0 is the current
        // week, and only it carries the estimate hint.
        for (var i = 0; i < 9; i++)
        {
            var end = latestReset.Value.AddDays(-7 * i);
            var start = end.AddDays(-7);
            var label = $"Woche · {start.ToLocalTime():dd.MM.}–{end.ToLocalTime():dd.MM.}";
            windows.Add(new TimeWindow(label, start, end, i == 0 ? hint : null));
        }
        return windows;
    }

    private static DateTime? FindLatestWeekReset(
        IReadOnlyList<ClaudeLimitSnapshot> claudeSnaps,
        IReadOnlyList<CodexRateLimitSnapshot> codexSnaps)
    {
        DateTime? best = null;
        foreach (var s in claudeSnaps)
            if (s.WocheRuecksetzungUtc is { } d && (best is null || d > best)) best = d;
        foreach (var s in codexSnaps)
            if (s.SecondaryResetsAtUtc is { } d && (best is null || d > best)) best = d;
        return best;
    }

    private static DateTime GetMondayLocalStart(DateTime utcNow)
    {
        var local = utcNow.ToLocalTime().Date;
        // DayOfWeek has Sunday as 0, so Sunday maps to 6 and Monday to 0.
        var dow = ((int)local.DayOfWeek + 6) % 7; // Mon=0
        // The local Date keeps its Local kind, so this gives local Monday midnight as a UTC
        // instant.
        return local.AddDays(-dow).ToUniversalTime();
    }

    private static List<AgentUsageTableRow> BuildWindowRows(
        IReadOnlyList<AgentUsageConsumptionRow> rows,
        List<TimeWindow> windows,
        bool estimated)
    {
        var result = new List<AgentUsageTableRow>();
        foreach (var w in windows)
        {
            // Windows here are closed at the start and open at the end, unlike the ranges in the
            // calibration sums.
            var inWindow = rows.Where(r => r.ZeitUtc >= w.StartUtc && r.ZeitUtc < w.EndUtc).ToList();
            foreach (var prov in inWindow.Select(r => r.Provider).Distinct())
            {
                var pr = inWindow.Where(r => r.Provider == prov).ToList();
                // Each provider gets one row per model followed by its "Σ" total row; providers
                // appear in the order they first occur in the window.
                foreach (var grp in pr.GroupBy(r => r.Model))
                    result.Add(AggregateRow(w.Label, prov, grp.Key, grp.ToList(), false, w.Hinweis));
                result.Add(AggregateRow(w.Label, prov, "Σ", pr, true, w.Hinweis));
            }
        }
        return result;
    }

    /// <summary>
    /// Sums raw, cache-read, output and weighted tokens plus the row count for the given items.
    /// </summary>
    private static AgentUsageTableRow AggregateRow(
        string zeitraum, AgentUsageProvider prov, string model,
        List<AgentUsageConsumptionRow> items, bool sum, string? hinweis)
    {
        var anbieter = prov == AgentUsageProvider.ClaudeCode ? "Claude Code" : "Codex";
        return new AgentUsageTableRow(
            zeitraum, anbieter, model,
            items.Sum(r => r.TotalRaw), items.Sum(r => r.CacheRead), items.Sum(r => r.Output),
            items.Sum(AgentUsageWeights.Weighted), items.Count, sum, hinweis);
    }

    private static List<AgentUsageTableRow> BuildMonthRows(IReadOnlyList<AgentUsageConsumptionRow> rows)
    {
        var result = new List<AgentUsageTableRow>();
        // Months follow the local calendar: the current month and the five before it. The
        // constructed month start has Unspecified kind, which ToUniversalTime treats as local
        // time.
        var now = DateTime.UtcNow.ToLocalTime();
        for (var i = 0; i < 6; i++)
        {
            var monthStart = new DateTime(now.Year, now.Month, 1).AddMonths(-i);
            var monthEnd = monthStart.AddMonths(1);
            var startUtc = monthStart.ToUniversalTime();
            var endUtc = monthEnd.ToUniversalTime();
            // The label uses the German month name and the four-digit year.
            var label = monthStart.ToString("MMMM yyyy", De);
            var inMonth = rows.Where(r => r.ZeitUtc >= startUtc && r.ZeitUtc < endUtc).ToList();
            foreach (var prov in inMonth.Select(r => r.Provider).Distinct())
            {
                var pr = inMonth.Where(r => r.Provider == prov).ToList();
                foreach (var grp in pr.GroupBy(r => r.Model))
                    result.Add(AggregateRow(label, prov, grp.Key, grp.ToList(), false, null));
                result.Add(AggregateRow(label, prov, "Σ", pr, true, null));
            }
        }
        return result;
    }

    /// <summary>
    /// Greedy grouping: a window opens at the earliest time and spans five hours, and the first
    /// time at or after its end opens the next one. Example: 09:00, 11:00, 14:30, 16:00 give
    /// [09:00–14:00) and [14:30–19:30). Empty input yields an empty list; otherwise the last open
    /// window is always included.
    /// </summary>
    public static List<(DateTime Start, DateTime End)> ReconstructFiveHourWindows(IEnumerable<DateTime> answerTimesUtc)
    {
        var sorted = answerTimesUtc.OrderBy(t => t).ToList();
        if (sorted.Count == 0) return new();
        var windows = new List<(DateTime, DateTime)>();
        var start = sorted[0];
        var end = start.AddHours(5);
        for (var i = 0; i < sorted.Count; i++)
        {
            var t = sorted[i];
            if (t >= end)
            {
                windows.Add((start, end));
                start = t;
                end = start.AddHours(5);
            }
        }
        windows.Add((start, end));
        return windows;
    }

    /// <summary>
    /// For each provider, Claude Code first, rows are grouped by local week (starting Monday) and
    /// the newest nine weeks are kept. Five-hour windows are rebuilt from the row times in each
    /// week and raw tokens summed per window. The model column shows the average and maximum of
    /// these sums, while the token columns hold totals for the whole week.
    /// </summary>
    private static List<AgentUsageTableRow> BuildEstimatedFiveHourRows(IReadOnlyList<AgentUsageConsumptionRow> rows)
    {
        var result = new List<AgentUsageTableRow>();
        foreach (var prov in new[] { AgentUsageProvider.ClaudeCode, AgentUsageProvider.Codex })
        {
            var pr = rows.Where(r => r.Provider == prov).ToList();
            if (pr.Count == 0) continue;
            // Weeks here come from the local calendar, not from stored reset times as in
            // GetWeekWindows.
            var byWeek = pr.GroupBy(r => GetWeekStartLocal(r.ZeitUtc))
                .OrderByDescending(g => g.Key)
                .Take(9);
            foreach (var week in byWeek)
            {
                var weekRows = week.ToList();
                var fiveHours = ReconstructFiveHourWindows(weekRows.Select(r => r.ZeitUtc));
                var sums = fiveHours
                    .Select(w => weekRows.Where(r => r.ZeitUtc >= w.Start && r.ZeitUtc < w.End).Sum(r => r.TotalRaw))
                    .Where(t => t > 0)
                    .ToList();
                // A week whose windows all sum to zero raw tokens is left out.
                if (sums.Count == 0) continue;
                var label = $"geschätzt · Woche {week.Key:dd.MM.} · {sums.Count} Fenster";
                // The average is truncated toward zero when cast to long.
                var avg = (long)sums.Average();
                var max = sums.Max();
                var anbieter = prov == AgentUsageProvider.ClaudeCode ? "Claude Code" : "Codex";
                result.Add(new AgentUsageTableRow(
                    label, anbieter, "Ø " + FormatTokens(avg) + " / max " + FormatTokens(max),
                    weekRows.Sum(r => r.TotalRaw), weekRows.Sum(r => r.CacheRead), weekRows.Sum(r => r.Output),
                    weekRows.Sum(AgentUsageWeights.Weighted), weekRows.Count, true, "geschätzt"));
            }
        }
        return result;
    }

    /// <summary>
    /// Returns local midnight of that week's Monday with Local kind, without converting back to
    /// UTC; it serves as a grouping key and label.
    /// </summary>
    private static DateTime GetWeekStartLocal(DateTime utc)
    {
        var local = utc.ToLocalTime().Date;
        var dow = ((int)local.DayOfWeek + 6) % 7;
        return local.AddDays(-dow);
    }

    /// <summary>
    /// Matches the model by exact string equality; the time range is closed at the start and open
    /// at the end.
    /// </summary>
    public static (long Rohtokens, double Gewichtet) SumForModelInRange(
        IReadOnlyList<AgentUsageConsumptionRow> rows,
        AgentUsageProvider provider,
        string model,
        DateTime startUtc,
        DateTime endUtc)
    {
        var list = rows.Where(r => r.Provider == provider && r.Model == model && r.ZeitUtc >= startUtc && r.ZeitUtc < endUtc).ToList();
        return (list.Sum(r => r.TotalRaw), list.Sum(AgentUsageWeights.Weighted));
    }
}
