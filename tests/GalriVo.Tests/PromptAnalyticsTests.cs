/*
 * Tests the prompt tooling and the token analytics against files written into the temporary home
 * and board folders. Covered are the usage CSV import, the RAG event log summary with its rows and
 * chart points, transcript size estimates, the prompt compile script run through a PowerShell
 * link, the rules catalogue with bundle export and import, the agent log scanner with its cache
 * and report, and the limit snapshot store. Helpers build the JSON lines the services parse, with
 * timestamps in one invariant ISO format. The constructor empties agent and download folders of
 * the home that all tests share, and Dispose restores PATH, which the compile test changes.
 */
using System.Globalization;
using GalriVo.Models;
using GalriVo.Services;

namespace GalriVo.Tests;

/// <summary>Prompt compiler, skills catalogue, agent usage and token/RAG analytics.</summary>
public class PromptAnalyticsTests : TestRoot
{
    /// <summary>
    /// This is the temporary home set up by TestRoot, one folder for the whole test run.
    /// </summary>
    private static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    /// <summary>
    /// PATH as it was when the test started. InstallCompileScript puts a folder in front of it, and
    /// Dispose writes this value back.
    /// </summary>
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");

    public PromptAnalyticsTests()
    {
        // Files left here by an earlier test would show up in later scans such as ScanAll or the
        // CSV import, because Home is shared by every test.
        foreach (var dir in new[] { ".cursor", ".claude", ".codex", "Downloads" })
        {
            if (Directory.Exists(Path.Combine(Home, dir)))
                Directory.Delete(Path.Combine(Home, dir), true);
        }
    }

    public override void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        base.Dispose();
    }

    /// <summary>
    /// Creates missing parent folders and returns the path, so a call can sit inline as an
    /// argument, as it does in the compile script copy.
    /// </summary>
    private static string Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Invariant culture keeps digits and separators fixed whatever the machine's culture. The
    /// output has milliseconds and a Z suffix.
    /// </summary>
    private static string Iso(DateTime utc) => utc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds one rag_search line whose saved fields are derived from the inputs, so they agree
    /// with each other. For ragTotal 100 and without 400, saved_vs_rules_plus_hits is 300 and
    /// saved_vs_full_corpus is 9900. savedPct is formatted invariantly so the JSON keeps a decimal
    /// point.
    /// </summary>
    private static string SearchEvent(DateTime utc, int ragTotal, int without, double savedPct, params string[] hits) =>
        $$"""{"event":"rag_search","utc":"{{Iso(utc)}}","query":"q{{ragTotal}}","mode":"hybrid","hit_paths":[{{string.Join(",", hits.Select(h => $"\"{h}\""))}}],"rag_top_k":5,"rag_max_hits":8,"rag_total":{{ragTotal}},"naive_rules_plus_full_hit_files":{{without}},"saved_vs_rules_plus_hits":{{without - ragTotal}},"saved_pct_vs_rules_plus_hits":{{savedPct.ToString(CultureInfo.InvariantCulture)}},"saved_vs_full_corpus":{{10000 - ragTotal}}}""";

    [Fact]
    public void Import_cursor_csv_job_counts_usage_since_the_first_rag_search_and_then_reports_it_unchanged()
    {
        // The time of the first RAG search becomes the cutoff that splits the CSV usage.
        var ragStart = new DateTime(2026, 1, 5, 12, 0, 0, DateTimeKind.Utc);
        Write(RagAnalyticsService.EventsPath, SearchEvent(ragStart, 100, 400, 75));
        // The rows are one a day before the cutoff, one exactly at it, one three hours after and
        // one whose token count is not a number. The quoted model holds a comma, so a plain comma
        // split would shift the columns.
        Write(Path.Combine(Home, "Downloads", "usage-events-2026-01-06.csv"), $"""
            Date,Model,Total Tokens
            {Iso(ragStart.AddDays(-1))},"claude, sonnet",1000
            {Iso(ragStart)},gpt,200
            {Iso(ragStart.AddHours(3))},gpt,300
            {Iso(ragStart.AddHours(4))},gpt,keine Zahl
            """);

        var rag = RagAnalyticsService.BuildSummary();
        var first = CursorUsageCsvImporter.TryImportFromDownloads(null, rag.FirstRagEventUtc);

        Assert.Null(first.Error);
        Assert.True(first.Imported);
        // Tokens since the cutoff are 200 + 300 = 500, so the row at the cutoff counts. All time
        // is 1000 + 200 + 300 = 1500. The non-numeric row is left out of the three events, two of
        // which fall after the cutoff.
        Assert.Equal((500L, 1500L, 3, 2), (first.TokensSinceCutoff, first.TokensAllTime, first.EventCount, first.EventCountSinceCutoff));
        Assert.Equal(500, ExternalTokenUsageStore.Load().CursorTokensTotal);
        Assert.True(File.Exists(Path.Combine(CursorUsageCsvImporter.CursorUsageArchiveDir, "usage-events-2026-01-06.csv")));

        // A second import of the same unchanged file is skipped but still reports the earlier 500.
        var second = CursorUsageCsvImporter.TryImportFromDownloads(null, rag.FirstRagEventUtc);

        Assert.True(second.SkippedUnchanged);
        Assert.Equal(500, second.TokensSinceCutoff);
    }

    [Fact]
    public void Rag_analytics_sums_the_search_events_and_builds_cumulative_rows_and_chart_points()
    {
        var t = new DateTime(2026, 2, 1, 8, 0, 0, DateTimeKind.Utc);
        // The log mixes three search events out of time order with an index event and a
        // half-written line, and neither of those two is counted.
        Write(RagAnalyticsService.EventsPath, string.Join("\n",
            SearchEvent(t.AddHours(2), 300, 1000, 70, "a/x.md", "b/y.md", "c/z.md", "d/w.md"),
            """{"event":"rag_index","utc":"2026-02-01T07:00:00Z"}""",
            "{ halb geschrieben",
            SearchEvent(t, 100, 500, 80, "a/x.md"),
            SearchEvent(t.AddHours(1), 200, 200, 0)));
        Write(RagAnalyticsService.BaselinePath, """
            {"measuredUtc":"2026-01-31T10:00:00Z","method":"zeichen/4",
             "rules":{"fileCount":4,"chars":8000,"tokens":2000},"corpus":{"fileCount":40,"chars":400000,"tokens":100000}}
            """);

        var summary = RagAnalyticsService.BuildSummary();

        Assert.True(summary.DataAvailable);
        // The savings per search are 1000−300 = 700, 500−100 = 400 and 200−200 = 0, which makes
        // 1100. The average of the stated percentages is (70+80+0)/3 = 50.
        Assert.Equal((3, 600, 1700, 1100), (summary.SearchCount, summary.TotalRagTokens, summary.TotalWithoutRagTokens, summary.TotalSavedVsRulesHits));
        Assert.Equal(50, summary.AvgSavedPctHits, 6);
        Assert.Equal(100.0 * 1100 / 1700, summary.OverallSavedPctOfHypothetical, 6);
        // 1.1 equals 100 × 1100 / 100000, the saved total against the corpus baseline tokens.
        Assert.Equal(1.1, summary.RagSavedPctOfInternalCorpus, 6);
        Assert.Equal((2000, 100000, 24), (summary.RulesBaselineTokens, summary.CorpusBaselineTokens, summary.HypotheticalRulesPerSearchTotal));
        // The first event is the earliest time, t, even though its line comes second in the file.
        Assert.Equal(t, DateTime.Parse(summary.FirstRagEventUtc!, null, DateTimeStyles.RoundtripKind));

        var rows = RagAnalyticsService.BuildEventRows();

        // Rows come newest first and are numbered 3 to 1 by time.
        Assert.Equal([3, 2, 1], rows.Select(r => r.Index));
        // Cumulative savings grow in time order as 400, 400, 1100 and are listed newest first like
        // the rows.
        Assert.Equal([1100, 400, 400], rows.Select(r => r.CumulativeSaved));
        // The summary shows only file names, the first three and +1 for the rest, while the
        // display lists all four paths on separate lines.
        Assert.Equal(("x.md, y.md, z.md +1", 4), (rows[0].HitPathsSummary, rows[0].HitPathsDisplay.Split(Environment.NewLine).Length));
        // The newest event used 1000 tokens without RAG against 300 with it, so its without bar is
        // wider.
        Assert.True(rows[0].WithoutBarWidth > rows[0].RagBarWidth);
        // The three events sit at 0, 50 and 100 percent of the chart, each with its running total.
        Assert.Equal([(0.0, 400), (50.0, 400), (100.0, 1100)],
            RagAnalyticsService.BuildCumulativeChartPoints().Select(p => (p.PercentOfDiagram, p.CumulativeTokens)));
    }

    [Fact]
    public void Rag_analytics_on_an_empty_folder_is_no_error()
    {
        // The analytics folder exists but holds no events. The result is empty rather than an
        // error, and the transcript summary finds no data either.
        Directory.CreateDirectory(RagAnalyticsService.AnalyticsRoot);

        var summary = RagAnalyticsService.BuildSummary();

        Assert.Equal((false, null, 0), (summary.DataAvailable, summary.ErrorMessage, summary.SearchCount));
        Assert.Empty(RagAnalyticsService.BuildEventRows());
        Assert.Empty(RagAnalyticsService.BuildCumulativeChartPoints());
        Assert.False(CursorTranscriptAnalytics.BuildSummary().DataAvailable);
    }

    [Fact]
    public void Cursor_transcripts_are_estimated_from_their_text()
    {
        var folder = Path.Combine(CursorTranscriptAnalytics.ProjectsRoot, "home-u-galerie", "agent-transcripts");
        // a.jsonl ends with an unparsable line, and b.jsonl keeps its text inside parts.
        Write(Path.Combine(folder, "a.jsonl"), """{"role":"user","text":"12345678"}""" + "\n{ kaputt");
        Write(Path.Combine(folder, "b.jsonl"), """{"role":"assistant","parts":[{"text":"abcd"}]}""");

        // The estimate is characters divided by four in whole numbers: 33 / 4 = 8.
        var summary = CursorTranscriptAnalytics.BuildSummary();

        // "user" + "12345678", the broken line as it stands, "assistant" + "abcd": 33 characters.
        Assert.Equal((2, true, 33L / 4), (summary.SessionCount, summary.DataAvailable, summary.EstimatedTranscriptTokens));
    }

    /// <summary>
    /// The stand-in compile script goes where ResolveScriptPath looks; the code starts
    /// "powershell.exe", which here is a link to PowerShell's pwsh (.ci/run installs it).
    /// </summary>
    private void InstallCompileScript()
    {
        // Walks up from the test binaries to the first folder that holds stubs, where the compile
        // script is kept.
        var repo = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(repo.FullName, "stubs")))
            repo = repo.Parent!;
        // Write creates the target folder and an empty file and returns its path, and the copy
        // then overwrites that file.
        File.Copy(Path.Combine(repo.FullName, "stubs", "lorbero-rag", "Compile-Prompt.ps1"),
            Write(Path.Combine(PromptCompilerService.ScriptFolder, "Compile-Prompt.ps1"), ""), true);
        // Stops PowerShell from sending telemetry each time the script starts.
        Environment.SetEnvironmentVariable("POWERSHELL_TELEMETRY_OPTOUT", "1");
        // On Windows powershell.exe is found as it is, so PATH stays unchanged.
        if (OperatingSystem.IsWindows())
            return;
        // pwsh is looked up in the PATH saved before any change, and the test stops with an
        // exception if none is found.
        var pwsh = (_path ?? "").Split(Path.PathSeparator).Select(d => Path.Combine(d, "pwsh")).FirstOrDefault(File.Exists)
                   ?? throw new InvalidOperationException("pwsh fehlt im PATH (PowerShell, siehe .ci/run).");
        // The link lives under Root, which TestRoot deletes afterwards. Its folder goes first in
        // PATH so it is found before any other powershell.exe.
        var bin = Directory.CreateDirectory(Path.Combine(Root, "bin")).FullName;
        File.CreateSymbolicLink(Path.Combine(bin, "powershell.exe"), pwsh);
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + _path);
    }

    [Fact]
    public async Task Compile_runs_the_script_on_the_resolved_input_and_reads_prompt_and_metadata_back()
    {
        InstallCompileScript();
        // With the script copied into ScriptFolder, ResolveScriptPath now finds it.
        Assert.NotNull(PromptCompilerService.ResolveScriptPath());

        var result = await PromptCompilerService.CompileAsync(
            "(Nutzer verbindlich)", "maximum", "Galerie", "Galerieseite mit Sitemap neu aufbauen", CancellationToken.None);

        Assert.True(result.Success, result.ErrorMessage);
        // The compiled markdown carries the task text, and ExtractUserTextFromCompiledMarkdown
        // gets it back unchanged.
        Assert.Equal("Galerieseite mit Sitemap neu aufbauen", PromptCompilerInputHelper.ExtractUserTextFromCompiledMarkdown(result.Markdown));
        // The level maximum shows as the label Maximal, and intent source, jury skip and the raw
        // token count of 10 come back from the script run.
        Assert.Equal(("Maximal", "heuristics", true), (result.SecurityLabel, result.IntentSource, result.JurySkipped));
        Assert.Equal(10, result.RawTokens);
        Assert.True(File.Exists(PromptCompilerService.LastPromptPath));

        // An unknown security level makes the run fail, and the prompt file written by the
        // previous run no longer exists afterwards.
        var failed = await PromptCompilerService.CompileAsync("Galerieseite neu aufbauen", "unbekannt", null, null, CancellationToken.None);

        Assert.False(failed.Success);
        Assert.Contains("Unbekannte Sicherheitsstufe", failed.ErrorMessage);
        Assert.False(File.Exists(PromptCompilerService.LastPromptPath));
    }

    [Fact]
    public async Task Compile_without_the_script_fails()
    {
        // Nothing installed the script in this test, so there is no path to resolve.
        Assert.Null(PromptCompilerService.ResolveScriptPath());

        var result = await PromptCompilerService.CompileAsync("Galerieseite neu aufbauen", "medium", null, null, CancellationToken.None);

        Assert.False(result.Success);
        Assert.Contains("Compile-Prompt.ps1 nicht gefunden", result.ErrorMessage);
    }

    /// <summary>
    /// Assumes the board for the current board root has at least one project. The first project
    /// gets the folder, and its id is returned.
    /// </summary>
    private string BoardWithProjectFolder(string folder)
    {
        var board = BoardStore.LoadBoard();
        board.Projects[0].FolderPath = folder;
        BoardStore.SaveBoard(board);
        return board.Projects[0].Id;
    }

    [Fact]
    public void Skills_scan_finds_user_and_project_rules_and_a_bundle_restores_them_in_an_empty_root()
    {
        var projectId = BoardWithProjectFolder(Path.Combine(Root, "galerie"));
        // A user rule with front matter. Description and alwaysApply come from the front matter,
        // and the name is the file name without .mdc.
        Write(Path.Combine(Home, ".cursor", "rules", "stil.mdc"), "---\ndescription: \"Deutsch schreiben\"\nalwaysApply: true\n---\nImmer Deutsch.");
        // A project rule with a glob. Next to it, hooks.json is listed as a HookConfig without
        // globs.
        Write(Path.Combine(Root, "galerie", ".cursor", "rules", "build.mdc"), "---\nglobs: *.cs\n---\nBauen.");
        Write(Path.Combine(Root, "galerie", ".cursor", "hooks.json"), "{}");

        var all = InstructionCatalogService.ScanAll();

        var user = Assert.Single(all, i => i.Scope == InstructionScope.General);
        Assert.Equal(("stil", "Deutsch schreiben", true, "Allgemein"), (user.Name, user.Description, user.AlwaysApply, user.ScopeLabel));
        Assert.Equal([(InstructionKind.CursorRule, "*.cs"), (InstructionKind.HookConfig, null)],
            all.Where(i => i.Scope == InstructionScope.Project && i.ProjectId == projectId).Select(i => (i.Kind, i.Globs)));
        // Saving new text keeps every item id, so a rescan yields the same ids in the same order.
        Assert.True(InstructionCatalogService.Save(user, "Neu.", out var error), error);
        Assert.Equal(all.Select(i => i.Id), InstructionCatalogService.ScanAll().Select(i => i.Id));
        var bundlePath = Path.Combine(Root, "bundle.json");
        InstructionBundleService.Export(bundlePath, InstructionCatalogService.ScanAll());

        // Removes the user rules and switches to an empty board root, so the bundle is the only
        // source left.
        Directory.Delete(Path.Combine(Home, ".cursor"), true);
        Environment.SetEnvironmentVariable("LORBERO_BOARD_ROOT", Path.Combine(Root, "leer", "board"));
        var bundle = InstructionBundleService.Load(bundlePath);
        // The new board has no project folder, so only the user rule is created and the two
        // project items end as errors.
        var withoutFolder = InstructionBundleService.Import(bundle, overwriteExisting: false);
        Assert.Equal((1, 2), (withoutFolder.Created, withoutFolder.Errors.Count));

        BoardWithProjectFolder(Path.Combine(Root, "leer", "galerie"));
        // Once the project has a folder, both project items are created and the user rule, already
        // restored, is skipped. A repeat run skips all three.
        var created = InstructionBundleService.Import(bundle, overwriteExisting: false);
        var again = InstructionBundleService.Import(bundle, overwriteExisting: false);

        Assert.Equal((2, 2, 1, 0), (created.Imported, created.Created, created.Skipped, created.Errors.Count));
        Assert.Equal((0, 3), (again.Imported, again.Skipped));
        // The user rule comes back with the text saved before the export.
        Assert.Equal("Neu.", File.ReadAllText(Path.Combine(Home, ".cursor", "rules", "stil.mdc")));
        Assert.EndsWith("Bauen.", File.ReadAllText(Path.Combine(Root, "leer", "galerie", ".cursor", "rules", "build.mdc")));
        Assert.Equal(3, InstructionCatalogService.ScanAll().Count);
    }

    [Fact]
    public void Agent_usage_scanner_reads_claude_and_codex_logs_into_rows_and_the_report()
    {
        // Events two hours back fall in the current periods, and the primary reset three hours
        // later lies after them.
        var t = DateTime.UtcNow.AddHours(-2);
        var resetsAt = new DateTimeOffset(t.AddHours(3)).ToUnixTimeSeconds();
        // Both assistant lines share request and message id and differ only in output. The row
        // below keeps one of them, with output 250.
        string Claude(int output) =>
            $$$"""{"type":"assistant","timestamp":"{{{Iso(t)}}}","cwd":"/home/u/Projekte/galerie","isSidechain":true,"requestId":"req_1","message":{"id":"msg_1","model":"claude-sonnet-4-5","usage":{"input_tokens":100,"cache_read_input_tokens":900,"cache_creation_input_tokens":50,"cache_creation":{"ephemeral_5m_input_tokens":30,"ephemeral_1h_input_tokens":20},"output_tokens":{{{output}}} } } }""";
        Write(Path.Combine(Home, ".claude", "projects", "-home-u-Projekte-galerie", "s1.jsonl"), string.Join("\n",
            """{"type":"user","timestamp":"2026-01-01T00:00:00Z","message":{"role":"user","content":"hallo"}}""",
            Claude(200), Claude(250), "{\"type\":\"assistant\",\"timest"));
        // 600 cached out of 1000 input tokens leaves 400 uncached. The primary limit resets at a
        // Unix time, the secondary one 3600 seconds after the event.
        var tokenCount = $$$"""{"timestamp":"{{{Iso(t.AddMinutes(1))}}}","type":"event_msg","payload":{"type":"token_count","info":{"total_token_usage":{"total_tokens":1500},"last_token_usage":{"input_tokens":1000,"cached_input_tokens":600,"output_tokens":500,"reasoning_output_tokens":300,"total_tokens":1500}},"rate_limits":{"plan_type":"plus","primary":{"used_percent":12.5,"window_minutes":300,"resets_at":{{{resetsAt}}} },"secondary":{"used_percent":40,"window_minutes":10080,"resets_in_seconds":3600} } } }""";
        // Model and project come from turn_context and its Windows cwd. The token_count line
        // appears twice.
        Write(Path.Combine(Home, ".codex", "sessions", "2026", "01", "05", "rollout-1.jsonl"), string.Join("\n",
            $$$"""{"timestamp":"{{{Iso(t)}}}","type":"session_meta","payload":{"id":"s","cwd":"C:\\Projekte\\shop"}}""",
            $$$"""{"timestamp":"{{{Iso(t)}}}","type":"turn_context","payload":{"cwd":"C:\\Projekte\\shop","model":"gpt-5-codex"}}""",
            tokenCount, tokenCount));

        var scan = new AgentTokenUsageScanner(persistCache: true).Scan();

        // There is one file per provider. The duplicates collapse, leaving one answer each, and
        // the truncated Claude line is the one skipped line.
        Assert.Equal((2, 1, 1, 2, 1), (scan.FilesChecked, scan.ClaudeFilesChecked, scan.CodexFilesChecked, scan.AnswerCount, scan.LinesSkipped));
        var claude = Assert.Single(scan.Rows, r => r.Provider == AgentUsageProvider.ClaudeCode);
        Assert.Equal(("claude-sonnet-4-5", "galerie", 100L, 900L, 30L, 20L, 250L, true),
            (claude.Model, claude.Project, claude.InputUncached, claude.CacheRead, claude.CacheWrite5Min, claude.CacheWrite1Hour, claude.Output, claude.IstUnteragent));
        var codex = Assert.Single(scan.Rows, r => r.Provider == AgentUsageProvider.Codex);
        Assert.Equal(("gpt-5-codex", "shop", 400L, 600L, 500L, 300L),
            (codex.Model, codex.Project, codex.InputUncached, codex.CacheRead, codex.Output, codex.ReasoningOutput));
        // Both token_count lines still give a limit snapshot each.
        Assert.Equal(2, scan.CodexLimitSnapshots.Count);
        var limit = scan.CodexLimitSnapshots[0];
        Assert.Equal(("plus", 12.5, 300, 40.0), (limit.PlanType, limit.PrimaryUsedPercent, limit.PrimaryWindowMinutes, limit.SecondaryUsedPercent));
        // resets_at is converted from Unix seconds, while resets_in_seconds of 3600 is added to
        // the snapshot time.
        Assert.Equal((DateTimeOffset.FromUnixTimeSeconds(resetsAt).UtcDateTime, limit.ZeitUtc.AddHours(1)),
            (limit.PrimaryResetsAtUtc!.Value, limit.SecondaryResetsAtUtc!.Value));

        // The first scanner saved its parse results, so this one parses no file again and returns
        // equal rows.
        var cached = new AgentTokenUsageScanner(persistCache: false).Scan();

        Assert.Equal(0, cached.FilesNewlyParsed);
        Assert.Equal(scan.Rows, cached.Rows);
        var report = AgentUsageReport.Build(cached, [], 0, AgentUsagePeriodMode.CalendarMonths);
        // The report has one summary row per provider.
        Assert.Equal(["Claude Code", "Codex"], report.TableRows.Where(r => r.IstSummenzeile).Select(r => r.Anbieter).Order());

        // 10 % of the five-hour limit for the one Claude answer of 1,300 raw tokens: 100 % ≈ 13,000 raw.
        var reset = t.AddHours(3);
        // Two manual snapshots, a minute before and a minute after the answer at t, raise the
        // five-hour usage from 10 to 20 percent.
        ClaudeLimitSnapshot[] stände = [new(t.AddMinutes(-1), 10, 30, reset, reset.AddDays(3), "Pro", "manuell"), new(t.AddMinutes(1), 20, 31, reset, reset.AddDays(3), "Pro", "manuell")];
        var calibration = AgentUsageReport.Build(cached, stände, 0, AgentUsagePeriodMode.CalendarMonths).Calibrations[0];
        // The figure uses a decimal comma: 13,0 thousand raw tokens.
        Assert.StartsWith("100 % ≈ 13,0 Tsd. roh", calibration.Hochrechnung100Prozent);

        // Without any stored weekly reset the current week ends at the coming Monday.
        var ohneReset = cached with { CodexLimitSnapshots = [], Rows = [.. cached.Rows.Select(r => r with { ZeitUtc = DateTime.UtcNow })] };
        // Each provider still gets a summary row for the current week.
        var week = AgentUsageReport.Build(ohneReset, [], 0, AgentUsagePeriodMode.CurrentWeek).TableRows.Where(r => r.IstSummenzeile).ToList();
        Assert.Equal(["Claude Code", "Codex"], week.Select(r => r.Anbieter).Order());
        Assert.All(week, r => Assert.Equal("Wochengrenze geschätzt", r.Hinweis));
    }

    [Fact]
    public void Limit_snapshots_are_appended_and_loaded_back_past_a_broken_line()
    {
        // A second store instance below reads what this one appended, through the same FilePath.
        var store = new LimitSnapshotStore();
        store.Append(42.5, 10, source: "manuell", plan: "Pro");
        File.AppendAllText(store.FilePath, "{ kaputt\n");
        store.Append(50, 12, source: "manuell", plan: "Pro");

        var (snapshots, skipped) = new LimitSnapshotStore().LoadAll();

        // The broken line is counted as skipped, and the two good lines load in the order they
        // were written.
        Assert.Equal(1, skipped);
        Assert.Equal([(42.5, 10.0), (50.0, 12.0)], snapshots.Select(s => (s.FuenfStdProzent, s.WocheProzent)));
        // The plan and source come back as given, and a reset time that Append never received
        // loads as null.
        Assert.Equal(("Pro", "manuell", null), (snapshots[0].Plan, snapshots[0].Quelle, snapshots[0].FuenfStdRuecksetzungUtc));
    }
}
