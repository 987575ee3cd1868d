namespace GalriVo.Models;

/// <summary>
/// Read-only aggregate of external (Cursor) tokens and local RAG tokens.
/// </summary>
public sealed class GlobalTokenBalance
{
    /// <summary>Import externer Agentenlauf-Tokens im <strong>aktiven Filterfenster</strong>.</summary>
    public long ExternalTokensUsed { get; init; }

    /// <summary>Tokens used by local RAG.</summary>
    public int LocalRagTokensUsed { get; init; }

    /// <summary>Estimated tokens saved by local RAG.</summary>
    public int LocalRagTokensSaved { get; init; }

    /// <summary>
    /// Precomputed aggregate; nothing here keeps it consistent with the parts, so the producer must
    /// set all fields together.
    /// </summary>
    public long GlobalTokensUsed { get; init; }

    public long HypotheticalTotalTokens { get; init; }

    /// <summary>
    /// Percentage of HypotheticalTotalTokens that was saved; the producer defines how a zero total
    /// is handled.
    /// </summary>
    public double GlobalSavingsPercentage { get; init; }

    /// <summary>
    /// False means no external import exists, so ExternalTokensUsed being zero does not imply zero
    /// usage.
    /// </summary>
    public bool HasExternalEntry { get; init; }
    public string? ExternalUpdatedUtc { get; init; }
    public string? ExternalNote { get; init; }
    public long TranscriptEstimateTokens { get; init; }
}
