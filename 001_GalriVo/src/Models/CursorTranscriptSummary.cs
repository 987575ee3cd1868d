namespace GalriVo.Models;

/// <summary>Schätzung aus den Cursor-Agent-Transkripten (nur Orientierung, kein Verbrauchswert).</summary>
public sealed class CursorTranscriptSummary
{
    public int SessionCount { get; init; }
    public bool DataAvailable { get; init; }
    public long EstimatedTranscriptTokens { get; init; }
    public string Note { get; init; } = "";
}
