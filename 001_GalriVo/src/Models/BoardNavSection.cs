namespace GalriVo.Models;

/// Hauptbereiche der Board-Navigation (Menüleiste oben)
public enum BoardNavSection
{
    /// <summary>
    /// The order here is the declared order of the top menu sections; stored numeric values shift
    /// if it changes.
    /// </summary>
    Mail,
    Board,
    Chat,
    Projekte,
    Skills,
    Dispatch,
    Logs,
    RagAnalytics,
    Archiv,
    Delegations,
    Transcript
}
