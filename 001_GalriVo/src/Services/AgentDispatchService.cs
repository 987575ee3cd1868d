using System.Diagnostics.CodeAnalysis;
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
}
