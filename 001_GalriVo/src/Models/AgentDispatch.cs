using System.Text.Json.Serialization;

namespace GalriVo.Models;

/// <summary>The single-dispatch file dispatch.json: the task last handed to the coding agent.</summary>
public sealed class AgentDispatch
{
    [JsonPropertyName("taskId")]
    public string TaskId { get; set; } = "";

    /// <summary>dispatched, running, completed, failed or cancelled.</summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = "dispatched";

    [JsonPropertyName("dispatchedUtc")]
    public DateTime? DispatchedUtc { get; set; }

    [JsonPropertyName("workerDataDir")]
    public string? WorkerDataDir { get; set; }

    [JsonPropertyName("result")]
    public string? Result { get; set; }
}
