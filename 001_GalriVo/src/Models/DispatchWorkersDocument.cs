/*
 * Serialized with System.Text.Json as a list of worker records, one per dispatched task, each
 * holding its status, data directory, prompt file and times.
 */
using System.Text.Json.Serialization;

namespace GalriVo.Models;

public sealed class DispatchWorkersDocument
{
    [JsonPropertyName("workers")]
    public List<DispatchWorkerEntry> Workers { get; set; } = new();
}

public sealed class DispatchWorkerEntry
{
    [JsonPropertyName("taskId")]
    public string TaskId { get; set; } = "";

    [JsonPropertyName("dispatchedUtc")]
    public DateTime DispatchedUtc { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; } = "dispatched";

    [JsonPropertyName("workerDataDir")]
    public string WorkerDataDir { get; set; } = "";

    [JsonPropertyName("promptFile")]
    public string PromptFile { get; set; } = "";

    /// <summary>
    /// CompletedUtc and Result are nullable and default to null, unlike the other fields.
    /// </summary>
    [JsonPropertyName("completedUtc")]
    public DateTime? CompletedUtc { get; set; }

    [JsonPropertyName("result")]
    public string? Result { get; set; }
}
