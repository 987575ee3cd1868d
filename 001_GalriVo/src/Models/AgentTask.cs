/*
 * Defines the board's task model with its acceptance criteria, the status string constants and
 * their German column names, a fixed list of project names, and the selectable compile security
 * levels. Status and Priority are a plain string and int, so the constants here are the vocabulary
 * callers are expected to use; nothing in these types enforces it. Unknown JSON fields are
 * captured in ExtensionData so they survive a load and save.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalriVo.Models;

/// <summary>One task on the board; BoardStore writes it camelCase, so the JSON names follow the properties.</summary>
public sealed class AgentTask
{
    public string Id { get; set; } = "";
    public string Project { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string DoneWhen { get; set; } = "";

    /// <summary>One of the <see cref="BoardStatuses"/> strings.</summary>
    public string Status { get; set; } = BoardStatuses.Inbox;

    /// <summary>1 (highest) to 9; callers clamp.</summary>
    public int Priority { get; set; }

    public string? Constraints { get; set; }
    /// <summary>
    /// Starts as an empty list so callers can add criteria without a null check.
    /// </summary>
    public List<TaskAcceptanceCriterion> AcceptanceCriteria { get; set; } = new();
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
    public List<string> Log { get; set; } = new();

    /// <summary>Written by the agent when it finishes (see BoardStore.BuildCursorPrompt).</summary>
    public string? Result { get; set; }

    /// <summary>
    /// Fields this class does not know (e.g. a legacy projectId) survive a load and save.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

public sealed class TaskAcceptanceCriterion
{
    public string Label { get; set; } = "";
    /// <summary>
    /// A criterion counts as required unless it is explicitly set to false.
    /// </summary>
    public bool Required { get; set; } = true;
    public bool Completed { get; set; }
}

public static class BoardStatuses
{
    public const string Inbox = "inbox";
    public const string Ready = "ready";
    public const string InProgress = "in_progress";
    public const string Done = "done";
    public const string Archived = "archived";

    /// <summary>
    /// Board columns in display order; Archived is left out, so archived tasks appear in none of
    /// these columns.
    /// </summary>
    public static readonly string[] ActiveColumns = [Inbox, Ready, InProgress, Done];

    /// <summary>
    /// Returns the German column name for a known status and echoes any other string unchanged,
    /// including an empty one.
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
    /// <summary>
    /// Fixed list of project names offered for tasks, with General as the last entry.
    /// </summary>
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
    /// Three levels ordered light, medium, maximum; Id is the stored key, and Label and Hint are
    /// German UI text.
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
