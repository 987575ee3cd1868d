/*
 * Shapes for RAG analytics: per-search token figures from rag_search events, the measured rules
 * and corpus baseline, the summary the UI shows and the points of a cumulative savings chart. The
 * search and baseline types bind fixed JSON key names, snake_case for search metrics and camelCase
 * for the baseline, while the summary carries none and is set once through its init-only
 * properties.
 */
using System.Text.Json.Serialization;

namespace GalriVo.Models;

/// <summary>rag-analytics.ndjson → event=rag_search</summary>
public sealed class RagTokenMetrics
{
    /// <summary>
    /// Keys must match the log lines exactly; a renamed JsonPropertyName leaves that value at zero
    /// when reading.
    /// </summary>
    [JsonPropertyName("rag_query")]
    public int RagQuery { get; set; }
    [JsonPropertyName("rag_results")]
    public int RagResults { get; set; }
    [JsonPropertyName("rag_total")]
    public int RagTotal { get; set; }
    [JsonPropertyName("baseline_rules_memory")]
    public int BaselineRulesMemory { get; set; }
    [JsonPropertyName("naive_rules_plus_full_hit_files")]
    public int NaiveRulesPlusFullHitFiles { get; set; }
    [JsonPropertyName("naive_full_scan_corpus")]
    public int NaiveFullScanCorpus { get; set; }
    /// <summary>
    /// Saved amounts and their percentages are read as logged; nothing in these models recomputes
    /// them.
    /// </summary>
    [JsonPropertyName("saved_vs_rules_plus_hits")]
    public int SavedVsRulesPlusHits { get; set; }
    [JsonPropertyName("saved_pct_vs_rules_plus_hits")]
    public double SavedPctVsRulesPlusHits { get; set; }
    [JsonPropertyName("saved_vs_full_corpus")]
    public int SavedVsFullCorpus { get; set; }
    [JsonPropertyName("saved_pct_vs_full_corpus")]
    public double SavedPctVsFullCorpus { get; set; }
}

public sealed class RagBaselineBlock
{
    /// <summary>
    /// Shared by the rules and corpus blocks of the baseline document.
    /// </summary>
    [JsonPropertyName("fileCount")]
    public int FileCount { get; set; }
    [JsonPropertyName("chars")]
    public int Chars { get; set; }
    [JsonPropertyName("tokens")]
    public int Tokens { get; set; }
    [JsonPropertyName("description")]
    public string? Description { get; set; }
}

/// <summary>
/// Zusammenfassung der RAG-Analytics für die UI.
/// </summary>
public sealed class RagAnalyticsSummary
{
    /// <summary>
    /// Token totals are int sums, while the averages and shares are percentages stored as double.
    /// </summary>
    public int SearchCount { get; init; }
    public int TotalRagTokens { get; init; }
    public int TotalWithoutRagTokens { get; init; }
    public int TotalSavedVsRulesHits { get; init; }
    public int TotalSavedVsCorpus { get; init; }
    public double AvgSavedPctHits { get; init; }
    public double OverallSavedPctOfHypothetical { get; init; }
    public double RagShareOfHypotheticalPct { get; init; }
    public double AvgSavedPctCorpus { get; init; }
    public int RulesBaselineTokens { get; init; }
    public int CorpusBaselineTokens { get; init; }
    public int RulesFileCount { get; init; }
    public int CorpusFileCount { get; init; }
    /// <summary>
    /// Kept as strings, as MeasuredUtc and Method are in the baseline document.
    /// </summary>
    public string? BaselineUtc { get; init; }
    public string? BaselineMethod { get; init; }
    public string? DataPath { get; init; }
    public bool DataAvailable { get; init; }
    public string? ErrorMessage { get; init; }

    /// Erstes ausgewertetes Such-Event (UTC).
    public string? FirstRagEventUtc { get; init; }

    /// Gesamtmenge vs. internes Corpus-Baseline (nur Analytics-Regelwerk).
    public double RagSavedPctOfInternalCorpus { get; init; }

    /// Summe `max(RAG_TOP_K, RAG_MAX_HITS)` über alle ausgewerteten Suchen.
    public int HypotheticalRulesPerSearchTotal { get; init; }
}

/// <summary>rag-baseline.json: the measured rules and corpus sizes the searches are compared with.</summary>
public sealed class RagBaselineDocument
{
    /// <summary>
    /// The measurement time stays text and is not parsed into a DateTime.
    /// </summary>
    [JsonPropertyName("measuredUtc")]
    public string? MeasuredUtc { get; set; }
    [JsonPropertyName("method")]
    public string? Method { get; set; }
    /// <summary>
    /// A block missing from the file stays null, so readers must check before using its counts.
    /// </summary>
    [JsonPropertyName("rules")]
    public RagBaselineBlock? Rules { get; set; }
    [JsonPropertyName("corpus")]
    public RagBaselineBlock? Corpus { get; set; }
}

/// <summary>One point of the cumulative savings chart; x runs from 0 to 100 over the searches.</summary>
public sealed record RagChartPoint(double PercentOfDiagram, int CumulativeTokens);
