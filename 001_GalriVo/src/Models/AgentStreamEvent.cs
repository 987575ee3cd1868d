/*
 * Describes one live event from an agent run as a mutable object with defaults. It also holds the
 * string constants used for its Kind and maps those constants to German display labels.
 */
namespace GalriVo.Models;

/// <summary>Live-Ereignis aus einer Agent-Ausführung (Denken, Werkzeug, Ergebnis, …).</summary>
public sealed class AgentStreamEvent
{
    /// <summary>
    /// The default id is the first 12 hex characters of a new GUID formatted without hyphens, so
    /// each new event gets a short random id unless one is assigned.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];

    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;

    public string Source { get; set; } = AgentStreamSources.Unbekannt;

    public string TaskId { get; set; } = "";

    public string RunId { get; set; } = "";

    /// <summary><see cref="AgentStreamKinds"/>.</summary>
    public string Kind { get; set; } = AgentStreamKinds.Status;

    public string Text { get; set; } = "";

    public string? Detail { get; set; }
}

public static class AgentStreamKinds
{
    public const string Denken = "denken";
    public const string Antwort = "antwort";
    public const string Werkzeug = "werkzeug";
    public const string Status = "status";
    public const string Fehler = "fehler";
    public const string Ergebnis = "ergebnis";
    public const string Roh = "roh";

    /// <summary>
    /// A known kind maps to its German label; Roh has no case here and, like any unknown string, is
    /// returned unchanged.
    /// </summary>
    public static string Label(string kind) => kind switch
    {
        Denken => "Denkt",
        Antwort => "Antwort",
        Werkzeug => "Werkzeug",
        Status => "Status",
        Fehler => "Fehler",
        Ergebnis => "Ergebnis",
        _ => kind
    };
}
