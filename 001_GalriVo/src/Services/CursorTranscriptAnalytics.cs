using System.Text.Json;
using GalriVo.Models;

namespace GalriVo.Services;

/// <summary>
/// Schätzt die Token der Cursor-Agent-Transkripte (~/.cursor/projects/*/agent-transcripts/*.jsonl,
/// eine JSON-Zeile je Nachricht): die Zeichen aller Textwerte ÷ 4.
/// </summary>
public static class CursorTranscriptAnalytics
{
    private const int CharsPerToken = 4;

    public static string ProjectsRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cursor", "projects");

    public static CursorTranscriptSummary BuildSummary()
    {
        var files = Directory.Exists(ProjectsRoot)
            ? Directory.GetDirectories(ProjectsRoot)
                .Select(p => Path.Combine(p, "agent-transcripts"))
                .Where(Directory.Exists)
                .SelectMany(d => Directory.GetFiles(d, "*.jsonl"))
                .ToList()
            : new List<string>();
        if (files.Count == 0)
            return new CursorTranscriptSummary { Note = $"Keine Cursor-Agent-Transkripte unter {ProjectsRoot} gefunden." };

        long chars = 0;
        foreach (var file in files)
        {
            try
            {
                foreach (var line in File.ReadLines(file))
                    chars += TextLength(line);
            }
            catch (IOException)
            {
                // Still being written or removed; the next load counts it.
            }
        }

        return new CursorTranscriptSummary
        {
            SessionCount = files.Count,
            DataAvailable = true,
            EstimatedTranscriptTokens = chars / CharsPerToken,
            Note = $"Schätzung aus {files.Count} Transkript(en): Zeichen ÷ {CharsPerToken}, ohne System-Prompt und Kontext — kein Cursor-Verbrauch."
        };
    }

    private static long TextLength(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
            return 0;
        try
        {
            using var doc = JsonDocument.Parse(line);
            return TextLength(doc.RootElement);
        }
        catch (JsonException)
        {
            return line.Length;
        }
    }

    private static long TextLength(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => element.GetString()!.Length,
        JsonValueKind.Object => element.EnumerateObject().Sum(p => TextLength(p.Value)),
        JsonValueKind.Array => element.EnumerateArray().Sum(TextLength),
        _ => 0
    };
}
