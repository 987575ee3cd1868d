namespace GalriVo.Services;

/// <summary>Stand der gespeicherten Suchtest-Daten, ohne neue Auswertung.</summary>
public sealed class MasterSearchTestSummary
{
    public string DataPath { get; init; } = "";

    public string StatusLine { get; init; } = "";

    public string ReportText { get; init; } = "";
}
