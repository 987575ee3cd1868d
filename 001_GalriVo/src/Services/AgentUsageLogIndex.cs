/*
 * Holds two immutable records: a token-consumption entry whose computed totals add up its counts,
 * and a snapshot of Codex primary and secondary rate-limit windows.
 */
using System;
using System.Text.Json;

namespace GalriVo.Services;

public sealed record AgentUsageConsumptionRow(
    AgentUsageProvider Provider,
    string Model,
    string Project,
    DateTime ZeitUtc,
    long InputUncached,
    long CacheRead,
    long CacheWrite5Min,
    long CacheWrite1Hour,
    long Output,
    long ReasoningOutput,
    bool IstUnteragent,
    string Quelldatei,
    string? CodexResponseId = null)
{
    /// <summary>
    /// Adds all four input categories, e.g. 100 uncached + 50 cache read + 0 + 0 = 150.
    /// </summary>
    public long InputRawTotal =>
        InputUncached + CacheRead + CacheWrite5Min + CacheWrite1Hour;

    /// <summary>
    /// Only Output joins the input total; ReasoningOutput is not added.
    /// </summary>
    public long TotalRaw =>
        InputRawTotal + Output;
}

public sealed record CodexRateLimitSnapshot(
    DateTime ZeitUtc,
    string PlanType,
    double PrimaryUsedPercent,
    int PrimaryWindowMinutes,
    DateTime? PrimaryResetsAtUtc,
    double SecondaryUsedPercent,
    int SecondaryWindowMinutes,
    DateTime? SecondaryResetsAtUtc);
