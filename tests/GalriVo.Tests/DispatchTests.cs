/*
 * Runs the agent dispatch end to end against the stub script in stubs/cursor-agent, which the
 * constructor puts first on PATH. STUB_AGENT_EXIT and STUB_AGENT_SECONDS set its exit code and run
 * time. Each test builds a board, dispatches or queues a task, and polls the worker registry or
 * the worker log until the background run finishes. It then checks the board, the dispatch record,
 * the worker statuses and the agent stream. PATH and the stub variables are process-wide, so
 * Dispose puts them back after every test.
 */
using GalriVo.Models;
using GalriVo.Services;

namespace GalriVo.Tests;

/// <summary>
/// The dispatch runs the agent stand-in stubs/cursor-agent, found on PATH as the launcher looks
/// for it; STUB_AGENT_EXIT and STUB_AGENT_SECONDS choose its exit code and how long it works.
/// </summary>
public class DispatchTests : TestRoot
{
    /// <summary>
    /// The stub folder is found once per test class by walking up from the test binaries.
    /// </summary>
    private static readonly string Stubs = FindStubs();
    /// <summary>
    /// Field initializers run before the constructor body, so this captures PATH before the stub
    /// folder is prepended.
    /// </summary>
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");

    public DispatchTests()
    {
        // Prepending makes the stub win over any real agent binary found later on PATH.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Stubs, "cursor-agent") + Path.PathSeparator + _path);
    }

    public override void Dispose()
    {
        // Restoring PATH and clearing both variables keeps one test's stub behaviour out of the
        // next test.
        Environment.SetEnvironmentVariable("PATH", _path);
        Environment.SetEnvironmentVariable("STUB_AGENT_EXIT", null);
        Environment.SetEnvironmentVariable("STUB_AGENT_SECONDS", null);
        base.Dispose();
    }

    /// <summary>
    /// Adds a Ready task per id to the General project and points that project at a fresh folder
    /// under Root. It saves the board and returns the in-memory board that the dispatch calls
    /// receive. Single throws unless exactly one General project exists.
    /// </summary>
    private BoardDocument Board(params string[] ids)
    {
        var board = BoardStore.LoadBoard();
        foreach (var id in ids)
            board.Tasks.Add(new AgentTask { Id = id, Project = "General", Title = "Titel " + id, Status = BoardStatuses.Ready });
        board.Projects.Single(p => p.Id == "General").FolderPath = Directory.CreateDirectory(Path.Combine(Root, "projekt")).FullName;
        BoardStore.SaveBoard(board);
        return board;
    }

    /// <summary>Null while the launcher's thread rewrites the file.</summary>
    private static string? WorkerStatus(string id) => DispatchWorkersService.Load().Workers.SingleOrDefault(w => w.TaskId == id)?.Status;

    /// <summary>
    /// Polls every 50 ms. It fails the test with a message once 30 seconds pass without the
    /// condition turning true.
    /// </summary>
    private static void WaitFor(Func<bool> condition)
    {
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "Der Agent-Stand-in wurde nicht rechtzeitig fertig.");
            Thread.Sleep(50);
        }
    }

    /// <summary>
    /// With the default empty code this matches any "Agent beendet mit Code" line, so it waits for
    /// any exit. Passing "3" narrows it to that code.
    /// </summary>
    private static bool AgentExited(string code = "") =>
        File.Exists(CursorLauncher.WorkerLogPath) && File.ReadAllText(CursorLauncher.WorkerLogPath).Contains("Agent beendet mit Code " + code);

    [Fact]
    public void A_dispatched_task_runs_the_agent_and_completes_on_a_clean_exit()
    {
        var board = Board("t1");

        Assert.True(AgentDispatchService.DispatchTask(board, board.Tasks[0], out var message), message);

        // The prompt is written as prompt-<id>.md in the dispatch folder and names the task id.
        Assert.Contains("Task-ID: t1", File.ReadAllText(Path.Combine(AgentDispatchService.DispatchFolder, "prompt-t1.md")));
        Assert.Equal("t1", AgentDispatchService.LoadDispatch()!.TaskId);
        // The run finishes in the background, so the test waits on the registry status, not on
        // DispatchTask's return.
        WaitFor(() => WorkerStatus("t1") == "completed");
        var dispatch = AgentDispatchService.LoadDispatch()!;
        Assert.Equal(("completed", "Erledigt: Task-ID: t1"), (dispatch.Status, dispatch.Result));
        var task = BoardStore.LoadBoard().Tasks.Single();
        // A clean exit leaves the task InProgress; only the log and the dispatch record show that
        // it finished.
        Assert.Equal(BoardStatuses.InProgress, task.Status);
        Assert.Contains(task.Log, l => l.EndsWith("Cursor Agent fertig: Erledigt: Task-ID: t1"));
        // The third diagram step, at index 2, is marked done once the agent reports its result.
        Assert.Equal("done", TaskDiagramService.Build(task)[2].Status);
        // The stream for this run must hold exactly these kinds in this order, from the stub's
        // output and the board's own status lines.
        Assert.Equal(
            ["status", "status", "denken", "werkzeug", "werkzeug", "antwort", "ergebnis", "status"],
            AgentStreamService.LoadRecent(1, 100).Where(e => e.TaskId == "t1").Select(e => e.Kind));
    }

    [Fact]
    public void A_failing_agent_is_marked_failed_by_the_reconciliation()
    {
        // Exit code 3 makes the stub fail.
        Environment.SetEnvironmentVariable("STUB_AGENT_EXIT", "3");
        var board = Board("t2");
        // Another worker started before t2 and still runs: t2's exit is not its exit.
        DispatchWorkersService.Register(new DispatchWorkerEntry { TaskId = "anderer", Status = "running", DispatchedUtc = DateTime.UtcNow });
        Directory.CreateDirectory(Path.GetDirectoryName(CursorLauncher.WorkerLogPath)!);
        // This log line makes "anderer" look started before t2, so the reconciliation has to tie
        // exit code 3 to t2 alone.
        File.AppendAllText(CursorLauncher.WorkerLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Dispatch gestartet: anderer · Modell auto · {Root}{Environment.NewLine}");

        Assert.True(AgentDispatchService.DispatchTask(board, board.Tasks[0], out var message), message);
        // Waits for the stub's exit line with code 3 before reconciling.
        WaitFor(() => AgentExited("3"));

        // The failing exit alone leaves t2 running in the registry; only the reconciliation marks
        // it.
        Assert.Equal("running", WorkerStatus("t2"));
        // Reconcile returns how many workers it changed. Here it changes only t2, which it marks
        // failed, and leaves the other worker running.
        Assert.Equal(1, DispatchWorkerReconciliation.Reconcile(BoardStore.LoadBoard()));
        Assert.Equal("failed", WorkerStatus("t2"));
        Assert.Equal("running", WorkerStatus("anderer"));
        Assert.Equal("failed", AgentDispatchService.LoadDispatch()!.Status);
        Assert.Contains(BoardStore.LoadBoard().Tasks.Single().Log, l => l.Contains("Dispatch fehlgeschlagen"));
        // A second pass finds nothing left to change, so repeating the reconciliation has no
        // further effect.
        Assert.Equal(0, DispatchWorkerReconciliation.Reconcile(BoardStore.LoadBoard()));
    }

    [Fact]
    public void Cancel_stops_the_running_agent_and_puts_the_task_back_to_ready()
    {
        // A 30-second run keeps the agent alive, so the cancel hits a live process.
        Environment.SetEnvironmentVariable("STUB_AGENT_SECONDS", "30");
        var board = Board("t3");
        Assert.True(AgentDispatchService.DispatchTask(board, board.Tasks[0], out var message), message);
        // The registry shows running as soon as DispatchTask returns.
        Assert.Equal("running", WorkerStatus("t3"));

        Assert.True(AgentDispatchService.CancelDispatch(board, out _));

        Assert.Equal(BoardStatuses.Ready, BoardStore.LoadBoard().Tasks.Single().Status);
        Assert.Equal("cancelled", WorkerStatus("t3"));
        Assert.Equal("cancelled", AgentDispatchService.LoadDispatch()!.Status);
        // Waits for the stopped agent to log its exit, whatever its code, before checking the
        // stream.
        WaitFor(() => AgentExited());
        Assert.Contains(AgentStreamService.LoadRecent(1, 100), e => e.Text == "Lauf beendet: abgebrochen");
        // With no active dispatch left, a second cancel returns false and reports why.
        Assert.False(AgentDispatchService.CancelDispatch(board, out message));
        Assert.Equal("Kein aktiver Dispatch.", message);
    }

    [Fact]
    public void The_queue_dispatches_its_next_open_task_only_when_no_worker_runs()
    {
        var board = Board("fertig", "offen");
        board.Tasks[0].Status = BoardStatuses.Done;
        BoardStore.SaveBoard(board);
        Assert.True(DispatchQueueService.Enqueue("fertig", null, out _));
        Assert.True(DispatchQueueService.Enqueue("offen", "Kontext aus dem Chat", out _));
        // A registered worker with no completion counts as busy for requireIdle.
        DispatchWorkersService.Register(new DispatchWorkerEntry { TaskId = "anderer", DispatchedUtc = DateTime.UtcNow });

        // While that worker is registered the queue refuses to dispatch and keeps both entries.
        Assert.False(DispatchQueueService.TryDispatchNext(board, out var busy, requireIdle: true));
        Assert.Equal("Aktiver Dispatch läuft noch.", busy);
        Assert.Equal(2, DispatchQueueService.Load().Items.Count);

        DispatchWorkersService.Complete("anderer", null, success: true);
        // Once the worker completes, one call dispatches "offen".
        Assert.True(DispatchQueueService.TryDispatchNext(board, out var message, requireIdle: true), message);

        // Both entries leave the queue in that one call: "offen" is dispatched and the entry for
        // the Done task is dropped.
        Assert.Empty(DispatchQueueService.Load().Items);
        // The chat context given at Enqueue ends up as the prompt's last section, under its own
        // heading.
        Assert.EndsWith("## Kompilierter Kontext (Chat/RAG)\n\nKontext aus dem Chat",
            File.ReadAllText(Path.Combine(AgentDispatchService.DispatchFolder, "prompt-offen.md")));
        WaitFor(() => WorkerStatus("offen") == "completed");
        // The task that was already Done stays Done.
        Assert.Equal(BoardStatuses.Done, BoardStore.LoadBoard().Tasks[0].Status);
    }

    [Fact]
    public void A_worker_registry_or_queue_that_cannot_be_read_is_not_overwritten()
    {
        // BoardRoot must exist before the files are written straight into it.
        Directory.CreateDirectory(BoardRoot);
        // The JSON is cut off mid-object, so neither file can be parsed.
        const string halbGeschrieben = "{ \"workers\": [ { \"taskId\": \"anderer\"";
        File.WriteAllText(DispatchWorkersService.WorkersPath, halbGeschrieben);
        File.WriteAllText(DispatchQueueService.QueuePath, halbGeschrieben);

        // Register and Enqueue both throw StorageBlockedException rather than replace a file they
        // cannot read.
        Assert.Throws<BoardStore.StorageBlockedException>(() => DispatchWorkersService.Register(new DispatchWorkerEntry { TaskId = "neu" }));
        Assert.Throws<BoardStore.StorageBlockedException>(() => DispatchQueueService.Enqueue("neu", null, out _));

        // Both files still hold the truncated text, byte for byte.
        Assert.Equal(halbGeschrieben, File.ReadAllText(DispatchWorkersService.WorkersPath));
        Assert.Equal(halbGeschrieben, File.ReadAllText(DispatchQueueService.QueuePath));
    }

    [Fact]
    public void The_stream_reads_each_kind_and_keeps_an_unreadable_line_as_roh()
    {
        var folder = AgentStreamService.StreamFolder;
        // Each raw agent line maps to one kind: system and user give status, and thinking gives
        // denken. tool_call gives werkzeug, assistant gives antwort, and result gives ergebnis, or
        // fehler when is_error is true. An unknown type and a non-JSON line both give roh.
        string[] agentLines =
        [
            """{"type":"system","model":"auto"}""",
            """{"type":"user","message":{"content":[{"type":"text","text":"Auftrag"}]}}""",
            """{"type":"thinking","text":"überlege"}""",
            """{"type":"tool_call","subtype":"started","tool_call":{"editToolCall":{"args":{"path":"a.cs"}}}}""",
            """{"type":"assistant","message":{"content":[{"type":"text","text":"Teil 1 "},{"type":"text","text":"Teil 2"}]}}""",
            """{"type":"result","is_error":false,"result":"fertig","duration_ms":1200}""",
            """{"type":"result","is_error":true,"result":"kaputt"}""",
            """{"type":"neu"}""",
            "Warnung: kein JSON"
        ];
        foreach (var line in agentLines)
            AgentStreamService.Append(folder, AgentStreamSources.Cursor, "t", "lauf-1", line);
        AgentStreamService.Append(folder, AgentStreamSources.Board, "t", "lauf-1", null, AgentStreamKinds.Status, "Lauf beendet (Code 0)");
        // A truncated line written straight into today's file must load as roh instead of breaking
        // the read.
        File.AppendAllText(Path.Combine(folder, DateTime.Now.ToString("yyyy-MM-dd") + ".jsonl"), "{ abgeschnitten\n");
        // This file is five days old, beyond the two days asked for, so its "alt" line must not
        // appear.
        File.WriteAllText(Path.Combine(folder, DateTime.Today.AddDays(-5).ToString("yyyy-MM-dd") + ".jsonl"), "alt\n");

        var steps = AgentStreamService.LoadRecent(2, 100);

        Assert.Equal(
            ["status", "status", "denken", "werkzeug", "antwort", "ergebnis", "fehler", "roh", "roh", "status", "roh"],
            steps.Select(s => s.Kind));
        // The tool call's text joins the tool key with "gestartet", and its detail is the args
        // object as JSON.
        Assert.Equal(("editToolCall gestartet", """{"path":"a.cs"}"""), (steps[3].Text, steps[3].Detail));
        // The text parts of an assistant message are concatenated in order.
        Assert.Equal("Teil 1 Teil 2", steps[4].Text);
        // duration_ms is shown as the detail, for example 1200 becomes "1200 ms".
        Assert.Equal(("fertig", "1200 ms"), (steps[5].Text, steps[5].Detail));
        Assert.Equal(("Cursor", "lauf-1", "Warnung: kein JSON"), (steps[8].Source, steps[8].RunId, steps[8].Text));
        // A limit of 2 keeps only the last two entries: the board's status line and the truncated
        // line.
        Assert.Equal(["Lauf beendet (Code 0)", "{ abgeschnitten"], AgentStreamService.LoadRecent(2, 2).Select(s => s.Text));
    }

    [Fact]
    public async Task The_evaluation_reads_the_scripts_verdict_and_reports_a_missing_script()
    {
        var board = BoardStore.LoadBoard();
        board.Tasks.Add(new AgentTask { Id = "e1", Project = "General", Title = "Prüfen", Result = "Login repariert" });
        BoardStore.SaveBoard(board);

        // No evaluation script exists yet, so the path resolves to null and the next call reports
        // the missing script instead of throwing.
        Assert.Null(TaskEvaluationService.ResolveScriptPath());
        var missing = await TaskEvaluationService.EvaluateAsync("e1", "medium");
        Assert.Equal((false, false, "Invoke-TaskEvaluation.ps1 nicht gefunden."), (missing.Success, missing.Passed, missing.ErrorMessage));

        Directory.CreateDirectory(Path.GetDirectoryName(TaskEvaluationService.ScriptPath)!);
        // The stub script is copied into place, and the finally block removes it so later tests
        // start without it again.
        File.Copy(Path.Combine(Stubs, "task-evaluation", TaskEvaluationService.ScriptName), TaskEvaluationService.ScriptPath);
        try
        {
            var result = await TaskEvaluationService.EvaluateAsync("e1", "maximum");

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal((true, true, true, "low"), (result.Passed, result.BuildOk, result.JuryApproved, result.JuryRisk));
            // The stub puts the requested level into its jury summary, which shows that "maximum"
            // reached the script.
            Assert.Contains("maximum", result.JurySummary);
        }
        finally
        {
            File.Delete(TaskEvaluationService.ScriptPath);
        }
    }

    /// <summary>
    /// Walks up from the test binaries' folder through each parent and throws once it runs out of
    /// parents.
    /// </summary>
    private static string FindStubs()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            if (Directory.Exists(Path.Combine(dir.FullName, "stubs")))
                return Path.Combine(dir.FullName, "stubs");
        }
        throw new DirectoryNotFoundException("stubs/ nicht gefunden.");
    }
}
