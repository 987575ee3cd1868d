/*
 * Turns one AgentUsageTableRow from the services layer into a set of ready-made display strings
 * for the usage report table. Text fields, the sum-row flag and the note are copied as they are.
 * Numeric columns are formatted here once, so the view only binds to strings.
 */
using System.Globalization;
using GalriVo.Services;

namespace GalriVo.ViewModels;

/// <summary>Eine Zeile der Verbrauchsreport-Tabellenansicht (fertige Anzeige-Strings).</summary>
public sealed class AgentUsageTableRowViewModel
{
    public string Zeitraum { get; init; } = "";
    public string Anbieter { get; init; } = "";
    public string Modell { get; init; } = "";
    public bool IstSummenzeile { get; init; }
    public string TokensGesamtDisplay { get; init; } = "";
    public string CacheLesenDisplay { get; init; } = "";
    public string AusgabeDisplay { get; init; } = "";
    public string GewichtetDisplay { get; init; } = "";
    public string AntwortenDisplay { get; init; } = "";
    public string? Hinweis { get; init; }

    public static AgentUsageTableRowViewModel From(AgentUsageTableRow row)
    {
        return new AgentUsageTableRowViewModel
        {
            Zeitraum = row.Zeitraum,
            Anbieter = row.Anbieter,
            Modell = row.Modell,
            TokensGesamtDisplay = AgentUsageReport.FormatTokens(row.TokensGesamt),
            CacheLesenDisplay = AgentUsageReport.FormatTokens(row.CacheLesen),
            AusgabeDisplay = AgentUsageReport.FormatTokens(row.Ausgabe),
            GewichtetDisplay = AgentUsageReport.FormatWeighted(row.Gewichtet),
            AntwortenDisplay = row.Antworten.ToString("N0", CultureInfo.GetCultureInfo("de-DE")),
            IstSummenzeile = row.IstSummenzeile,
            Hinweis = row.Hinweis,
        };
    }
}
