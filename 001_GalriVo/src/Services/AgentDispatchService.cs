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
}
