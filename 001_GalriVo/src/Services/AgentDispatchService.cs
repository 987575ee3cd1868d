using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;
using GalriVo.Models;

namespace GalriVo.Services;

/// <summary>Hands a board task to the coding agent and keeps dispatch.json up to date.</summary>
public static class AgentDispatchService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static string DispatchPath => Path.Combine(BoardStore.BoardRoot, "dispatch.json");

    /// <summary>Holds the prompt files (prompt-{taskId}.md) handed to the agent.</summary>
    public static string DispatchFolder => Path.Combine(BoardStore.BoardRoot, "dispatch");

    /// <summary>Null when there is no dispatch.json or it cannot be read.</summary>
    public static AgentDispatch? LoadDispatch()
    {
        try
        {
            return File.Exists(DispatchPath)
                ? JsonSerializer.Deserialize<AgentDispatch>(File.ReadAllText(DispatchPath), JsonOptions)
                : null;
        }
        catch
        {
            return null;
        }
    }

    public static bool IsActiveDispatch([NotNullWhen(true)] AgentDispatch? dispatch) =>
        dispatch is { Status: "dispatched" or "running" };

    /// <summary>The agent's prompt: BoardStore.BuildCursorPrompt plus the task's constraints and acceptance criteria.</summary>
    public static string BuildPrompt(AgentTask task)
    {
        var sb = new StringBuilder(BoardStore.BuildCursorPrompt(task));
        if (!string.IsNullOrWhiteSpace(task.Constraints))
        {
            sb.Append("\r\nEinschränkungen:\r\n").Append(task.Constraints.Trim()).Append("\r\n");
        }
        if (task.AcceptanceCriteria.Count > 0)
        {
            sb.Append("\r\nAkzeptanzkriterien:\r\n");
            foreach (var criterion in task.AcceptanceCriteria)
            {
                sb.Append(criterion.Completed ? "- [x] " : "- [ ] ")
                    .Append(criterion.Label)
                    .Append(criterion.Required ? "" : " (optional)")
                    .Append("\r\n");
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Writes the prompt file, puts the task in progress, writes dispatch.json, registers the
    /// worker and starts the agent. A run that ends with code 0 completes itself; any other end is
    /// left to DispatchWorkerReconciliation.Reconcile, which reads the exit from the worker log.
    /// </summary>
    public static bool DispatchTask(BoardDocument board, AgentTask task, out string message, string? compiledContextOverride = null)
    {
        BoardStore.EnsureBoardWritable(board);
        if (DispatchWorkersService.IsTaskActive(task.Id))
        {
            message = $"„{task.Title}“ läuft bereits in einem Worker.";
            return false;
        }
        if (CursorLauncher.ResolveAgentCli() is null)
        {
            message = CursorLauncher.MissingCliMessage;
            return false;
        }

        var prompt = string.IsNullOrWhiteSpace(compiledContextOverride) ? BuildPrompt(task) : compiledContextOverride;
        Directory.CreateDirectory(DispatchFolder);
        var promptFile = Path.Combine(DispatchFolder, "prompt-" + task.Id + ".md");
        File.WriteAllText(promptFile, prompt);

        task.Status = BoardStatuses.InProgress;
        task.UpdatedUtc = DateTime.UtcNow;
        task.Log.Add($"{DateTime.Now:yyyy-MM-dd HH:mm} An Cursor gesendet (Dispatch)");
        BoardStore.SaveBoard(board);

        var now = DateTime.UtcNow;
        var workerDataDir = CursorLauncher.GetWorkerDataDir(task.Id);
        SaveDispatch(new AgentDispatch { TaskId = task.Id, Status = "dispatched", DispatchedUtc = now, WorkerDataDir = workerDataDir });
        DispatchWorkersService.Register(new DispatchWorkerEntry
        {
            TaskId = task.Id,
            DispatchedUtc = now,
            WorkerDataDir = workerDataDir,
            PromptFile = promptFile
        });

        var taskId = task.Id;
        var project = board.Projects.FirstOrDefault(p => string.Equals(p.Id, task.Project, StringComparison.OrdinalIgnoreCase));
        // A project without a folder runs in the board root, beside the board.json the prompt names.
        var folder = Directory.Exists(project?.FolderPath) ? project!.FolderPath! : BoardStore.BoardRoot;
        if (!CursorLauncher.TryStart(taskId, prompt, folder, () => MarkRunning(taskId), (code, result) => OnAgentExited(taskId, code, result), out message))
        {
            CompleteDispatch(taskId, message, success: false);
            return false;
        }

        message = $"An Cursor gesendet: {task.Title} · {message}";
        return true;
    }

    /// <summary>Stops every active run, marks it cancelled and puts its task back to ready.</summary>
    public static bool CancelDispatch(BoardDocument board, out string message)
    {
        BoardStore.EnsureBoardWritable(board);
        var dispatch = LoadDispatch();
        var taskIds = DispatchWorkersService.GetActiveWorkers().Select(w => w.TaskId).ToList();
        if (IsActiveDispatch(dispatch) && !taskIds.Contains(dispatch.TaskId, StringComparer.OrdinalIgnoreCase))
            taskIds.Add(dispatch.TaskId);
        if (taskIds.Count == 0)
        {
            message = "Kein aktiver Dispatch.";
            return false;
        }

        foreach (var taskId in taskIds)
            CursorLauncher.Stop(taskId);
        DispatchWorkersService.CancelAllActive();
        if (IsActiveDispatch(dispatch))
        {
            dispatch.Status = "cancelled";
            dispatch.Result = "Abgebrochen durch Benutzer";
            SaveDispatch(dispatch);
        }

        foreach (var task in board.Tasks.Where(t => t.Status == BoardStatuses.InProgress && taskIds.Contains(t.Id, StringComparer.OrdinalIgnoreCase)))
        {
            task.Status = BoardStatuses.Ready;
            task.UpdatedUtc = DateTime.UtcNow;
            task.Log.Add($"{DateTime.Now:yyyy-MM-dd HH:mm} Dispatch abgebrochen");
        }
        BoardStore.SaveBoard(board);
        message = taskIds.Count == 1 ? $"Dispatch abgebrochen: {taskIds[0]}" : $"{taskIds.Count} Dispatches abgebrochen.";
        return true;
    }

    /// <summary>
    /// Logs the outcome on the task, then ends dispatch.json (when it names the task) and last the
    /// worker, so a worker that shows the end has everything recorded.
    /// </summary>
    public static void CompleteDispatch(string taskId, string result, bool success)
    {
        var board = BoardStore.LoadBoard();
        if (board.Tasks.FirstOrDefault(t => t.Id == taskId) is { } task)
        {
            task.UpdatedUtc = DateTime.UtcNow;
            task.Log.Add($"{DateTime.Now:yyyy-MM-dd HH:mm} {(success ? "Cursor Agent fertig" : "Dispatch fehlgeschlagen")}: {result}");
            BoardStore.SaveBoard(board);
        }

        var dispatch = LoadDispatch();
        if (dispatch is not null && string.Equals(dispatch.TaskId, taskId, StringComparison.OrdinalIgnoreCase))
        {
            dispatch.Status = success ? "completed" : "failed";
            dispatch.Result = result;
            SaveDispatch(dispatch);
        }
        DispatchWorkersService.Complete(taskId, result, success);
        AppDiagnostics.Log("DISPATCH", $"{(success ? "Fertig" : "Fehlgeschlagen")} · {taskId}: {result}");
    }

    private static void MarkRunning(string taskId)
    {
        DispatchWorkersService.MarkRunning(taskId);
        if (LoadDispatch() is { Status: "dispatched" } dispatch && dispatch.TaskId == taskId)
        {
            dispatch.Status = "running";
            SaveDispatch(dispatch);
        }
    }

    private static void OnAgentExited(string taskId, int exitCode, string? result)
    {
        if (exitCode == 0 && DispatchWorkersService.IsTaskActive(taskId))
            CompleteDispatch(taskId, string.IsNullOrWhiteSpace(result) ? "Cursor Agent beendet mit Code 0." : result.Trim(), success: true);
    }

    private static void SaveDispatch(AgentDispatch dispatch)
    {
        Directory.CreateDirectory(BoardStore.BoardRoot);
        File.WriteAllText(DispatchPath, JsonSerializer.Serialize(dispatch, JsonOptions));
    }
}
