using GalriVo.Models;

namespace GalriVo.Services;

public static class TaskResultHelper
{
    /// <summary>The result the agent wrote into the task, or null while there is none.</summary>
    public static string? GetResponseText(AgentTask task) =>
        string.IsNullOrWhiteSpace(task.Result) ? null : task.Result.Trim();
}
