namespace GalriVo.Models;

public static class BoardStatuses
{
    public const string Inbox = "inbox";
    public const string Ready = "ready";
    public const string InProgress = "in_progress";
    public const string Done = "done";
    public const string Archived = "archived";

    /// <summary>
    /// Archived is left out, so archived tasks get no column on the board; DisplayName still names
    /// it for other views.
    /// </summary>
    public static readonly string[] ActiveColumns = [Inbox, Ready, InProgress, Done];

    /// <summary>
    /// Unknown statuses are shown unchanged.
    /// </summary>
    public static string DisplayName(string status) => status switch
    {
        Inbox => "Eingang",
        Ready => "Bereit",
        InProgress => "In Arbeit",
        Done => "Erledigt",
        Archived => "Archiv",
        _ => status
    };
}

public static class BoardProjects
{
    public static readonly string[] All =
    [
        "LorbeRoExplorer",
        "ScreenshotManager",
        "WebseiteKIExplorer",
        "ErnaehrungsWebseite",
        "GewA",
        "AgentBoard",
        "ExcelConverter",
        "RevitFamilySearch",
        "Transskript",
        "General"
    ];
}

/// <summary>Kompilier-Sicherheitsstufe für Cursor-Prompts.</summary>
public sealed class CompileSecurityLevelOption
{
    public required string Id { get; init; }

    public required string Label { get; init; }

    public required string Hint { get; init; }

    /// <summary>
    /// The Id values are the keys stored and compared elsewhere; Label and Hint are display text
    /// only, so changing an Id breaks saved selections.
    /// </summary>
    public static IReadOnlyList<CompileSecurityLevelOption> All { get; } =
    [
        new()
        {
            Id = "light",
            Label = "Leicht",
            Hint = "Schnell · Heuristik · kein Jury · RAG-Filter aktiv"
        },
        new()
        {
            Id = "medium",
            Label = "Mittel",
            Hint = "Jury nur bei Transkript/Verdacht · kompakter Prompt"
        },
        new()
        {
            Id = "maximum",
            Label = "Maximal",
            Hint = "Immer Intent-Ollama + Jury · voller Security-Block"
        }
    ];
}
