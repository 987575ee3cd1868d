/*
 * Serialized with System.Text.Json under camelCase names as a list of queued tasks, each with an
 * id, a UTC enqueue time and an optional context string.
 */
using System.Text.Json.Serialization;

namespace GalriVo.Models;

/// <summary>Store-and-forward queue of tasks waiting for dispatch.</summary>
public sealed class DispatchQueueDocument
{
    [JsonPropertyName("items")]
    public List<DispatchQueueEntry> Items { get; set; } = new();
}

public sealed class DispatchQueueEntry
{
    [JsonPropertyName("taskId")]
    public string TaskId { get; set; } = "";

    [JsonPropertyName("enqueuedUtc")]
    public DateTime EnqueuedUtc { get; set; }

    /// <summary>Optional compiled context snapshot.</summary>
    [JsonPropertyName("compiledContext")]
    public string? CompiledContext { get; set; }
}
