/*
 * Immutable summary of one search-test evaluation: counts per outcome, the HTML report path and a
 * status line, both of which default to empty.
 */
namespace GalriVo.Services;

/// <summary>Ergebnis einer automatischen Auswertung der Suchtests.</summary>
public sealed class MasterSearchTestEvaluationResult
{
    public int TotalEvaluated { get; init; }

    public int OkCount { get; init; }

    public int WarnCount { get; init; }

    public int BadCount { get; init; }

    public int OpenCount { get; init; }

    public string ReportHtmlPath { get; init; } = "";

    public string StatusLine { get; init; } = "";
}
