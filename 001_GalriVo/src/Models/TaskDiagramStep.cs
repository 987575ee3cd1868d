/*
 * Fixed labels naming agent stream sources, and a step record whose status code is turned into a
 * German display label.
 */
namespace GalriVo.Models;

public static class AgentStreamSources
{
    public const string Cursor = "Cursor";
    public const string Codex = "Codex";
    public const string Claude = "Claude";
    public const string Board = "Board";
    public const string Unbekannt = "Agent";
}

/// Einheitliches Hinweis-Modell für Diagramm, Stepper und modaler Check-up-Dialog.
public sealed record TaskDiagramStep(
    string Title,
    string Subtitle,
    string Status,
    bool HasNext = false)
{
    /// <summary>
    /// Matching is exact and case-sensitive, so "Done" or a null status also shows as Offen.
    /// </summary>
    public string StatusLabel => Status switch
    {
        "done" => "Erledigt",
        "running" => "Läuft",
        "user" => "Braucht Nutzer",
        "blocked" => "Blockiert",
        _ => "Offen"
    };
}
