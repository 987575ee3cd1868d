namespace GalriVo.Models;

/// <summary>Import externer Agentenlauf-Tokens.</summary>
public sealed class ExternalTokenUsageDocument
{
    /// <summary>Summe externer Tokens ab <see cref="FilterSinceUtc"/>.</summary>
    public long CursorTokensTotal { get; set; }

    /// <summary>ISO-Zeit der letzten Aktualisierung (UTC).</summary>
    public string? UpdatedUtc { get; set; }

    public string? Note { get; set; }

    /// <summary>Summe über <em>alle</em> importierten Ereignisse (Archiv).</summary>
    public long CursorTokensAllTime { get; set; }

    /// <summary>
    /// Counts pair with the token sums: EventCount with the filtered total, EventCountAllTime with
    /// the archive total.
    /// </summary>
    public int EventCount { get; set; }
    public int EventCountAllTime { get; set; }
    /// <summary>
    /// Times are kept as ISO strings, not DateTime, so the stored text round-trips unchanged.
    /// </summary>
    public string? FilterSinceUtc { get; set; }
    public string? FirstEventUtc { get; set; }
    public string? LastEventUtc { get; set; }
    public string[]? SourceFiles { get; set; }
    /// <summary>
    /// Compared between imports to detect whether the source files changed.
    /// </summary>
    public string? ImportSignature { get; set; }
    public string? LastImportFolder { get; set; }
}
