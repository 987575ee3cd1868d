/*
 * Holds the agent model setting, serialized as cursorAgentModel and defaulting to "auto".
 */
using System.Text.Json.Serialization;

namespace GalriVo.Models;

public sealed class DispatchSettings
{
    [JsonPropertyName("cursorAgentModel")]
    public string CursorAgentModel { get; set; } = "auto";
}
