using System.Text;
using GalriVo.Models;

namespace GalriVo.Services;

/// <summary>Prompts that hand an archived transcript to the agent: clipboard, prompt chat and board dispatch.</summary>
public static class YouTubeTranscriptAgentPromptBuilder
{
    public const string DefaultInstruction =
        "Fasse das Transkript kurz zusammen, nenne die wichtigsten Stichpunkte und was davon für meine Projekte relevant sein könnte.";

    /// <summary>Transcript first, the task last, so it can be adapted in the chat after pasting.</summary>
    public static string BuildClipboardPrompt(YouTubeTranscriptArchiveEntry entry, string body) =>
        $"{BuildHeader(entry)}\r\n{body.Trim()}\r\n\r\n## Aufgabe\r\n{DefaultInstruction}\r\n";

    /// <summary>The question stands in the first line, the transcript follows as material.</summary>
    public static string BuildPromptChatInput(YouTubeTranscriptArchiveEntry entry, string body) =>
        $"Analysiere das YouTube-Transkript „{entry.Title.Trim()}“: {DefaultInstruction}\r\n\r\n{BuildHeader(entry)}\r\n{body.Trim()}\r\n";

    /// <summary>One file per entry in the dispatch folder, so the same entry always gets the same path.</summary>
    public static string SaveTranscriptAttachmentFile(YouTubeTranscriptArchiveEntry entry, string body)
    {
        Directory.CreateDirectory(AgentDispatchService.DispatchFolder);
        var path = Path.Combine(AgentDispatchService.DispatchFolder, $"transcript-{entry.Id}.md");
        File.WriteAllText(path, $"{BuildHeader(entry)}\r\n{body.Trim()}\r\n");
        return path;
    }

    public static string BuildDispatchPrompt(
        AgentTask task,
        YouTubeTranscriptArchiveEntry entry,
        string body,
        string instruction,
        string attachmentPath) =>
        $"{AgentDispatchService.BuildPrompt(task)}\r\n## Anweisung\r\n{instruction.Trim()}\r\n\r\n"
        + $"{BuildHeader(entry)}Datei: {attachmentPath}\r\n\r\n{body.Trim()}\r\n";

    private static string BuildHeader(YouTubeTranscriptArchiveEntry entry)
    {
        var sb = new StringBuilder("## YouTube-Transkript\r\n");
        sb.Append("Titel: ").Append(entry.Title.Trim()).Append("\r\n");
        if (!string.IsNullOrWhiteSpace(entry.Url))
            sb.Append("URL: ").Append(entry.Url.Trim()).Append("\r\n");
        sb.Append("Quelle: ").Append(YouTubeTranscriptSources.DisplayLabel(entry.Source, entry.Model)).Append("\r\n");
        if (!string.IsNullOrWhiteSpace(entry.Language))
            sb.Append("Sprache: ").Append(entry.Language.Trim()).Append("\r\n");
        return sb.ToString();
    }
}
