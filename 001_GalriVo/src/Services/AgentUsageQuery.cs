/*
 * Weighs one token consumption row into a single number and defines the records that make up a
 * usage report: provider status, calibration lines, table rows, and a full report that bundles
 * these lists with the period mode and empty-state messages. Weighted reads five token columns of
 * an AgentUsageConsumptionRow and multiplies each by its constant.
 */
using System.Collections.Generic;

namespace GalriVo.Services;

/// <summary>
/// Gewichtung: uncached Input 1, Output mit 5,
/// 5-Minuten-Cache-Schreiben 1,25, eine Stunde 2,0 und Cache-Lesen 0,1.
/// Die Reasoning-Spalte wird nicht separat addiert, damit Codex nicht doppelt zählt.
/// </summary>
public static class AgentUsageWeights
{
    public const double InputUncached = 1.0;
    public const double Output = 5.0;
    public const double CacheWrite5Min = 1.25;
    public const double CacheWrite1Hour = 2.0;
    public const double CacheRead = 0.1;

    /// <summary>
    /// Example: 1,000 uncached input, 200 output and 10,000 cache reads give 1,000 + 1,000 + 1,000
    /// = 3,000; cache writes add 1.25 or 2.0 per token.
    /// </summary>
    public static double Weighted(AgentUsageConsumptionRow row)
    {
        var gewichtet = row.InputUncached * InputUncached
            + row.Output * Output
            + row.CacheWrite5Min * CacheWrite5Min
            + row.CacheWrite1Hour * CacheWrite1Hour
            + row.CacheRead * CacheRead;
        _ = row.ReasoningOutput; // Reasoning ist bereits in den Output enthalten.
        return gewichtet;
    }
}

/// <summary>
/// Gewichtet is a double, while the token columns stay whole counts.
/// </summary>
public sealed record AgentUsageTableRow(
    string Zeitraum, string Anbieter, string Modell,
    long TokensGesamt, long CacheLesen, long Ausgabe, double Gewichtet,
    int Antworten, bool IstSummenzeile, string? Hinweis = null);

public sealed record AgentUsageCalibrationLine(
    string Anbieter, string LimitArt, string Text,
    double? TokensProProzentGewichtet, int PaarAnzahl,
    double? MinTokensProProzent, double? MaxTokensProProzent,
    string? Hochrechnung100Prozent);

public sealed record AgentUsageProviderStatus(string Anbieter, string Plan, string StatusText);

/// <summary>
/// IsEmpty is its own field rather than derived from the list counts, and there is a separate
/// nullable empty message for Claude and for Codex.
/// </summary>
public sealed record AgentUsageFullReport(
    IReadOnlyList<AgentUsageProviderStatus> ProviderStatuses,
    IReadOnlyList<AgentUsageCalibrationLine> Calibrations,
    IReadOnlyList<AgentUsageTableRow> TableRows,
    AgentUsagePeriodMode PeriodMode,
    bool IsEmpty,
    string? EmptyClaudeMessage,
    string? EmptyCodexMessage);
