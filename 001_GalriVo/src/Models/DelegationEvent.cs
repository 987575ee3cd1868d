using System.Text.RegularExpressions;

namespace GalriVo.Models;

/// <summary>Ein Echtzeit-Ereignis aus der Lauf- oder Agent-Live-Log-Datei.</summary>
public sealed record DelegationEvent(
    DateTime Time,
    string Kind,
    string Project,
    string Who,
    string Text,
    string Raw)
{
    /// <summary>
    /// Anzeige-Text; "Exit 5" wird als "fertig · Abnahme offen" dargestellt, der Rohtext bleibt unverändert.
    /// </summary>
    public string DisplayText => Regex.Replace(Text, @"\b(?:Agent-Exit|Exit)\s+5\b", "fertig · Abnahme offen");
}
