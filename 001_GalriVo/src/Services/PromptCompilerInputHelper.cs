/*
 * Decides whether an input is a real request or a placeholder, picks the first usable text among
 * prompt, description and title, and recovers the request line from compiled markdown. The
 * extraction reuses the same placeholder check to skip filler lines.
 */
using System.Text.RegularExpressions;

namespace GalriVo.Services;

/// <summary>Erkennung von Platzhalter-Eingaben und Rückfluss aus kompilierten Prompts.</summary>
public static class PromptCompilerInputHelper
{
    /// <summary>
    /// Matches the bare placeholder with optional brackets, optional punctuation between the words
    /// and an optional trailing dot, e.g. "(Nutzer: verbindlich)." or "Nutzer verbindlich".
    /// </summary>
    private static readonly Regex PlaceholderPattern = new(
        @"^\(?\s*Nutzer\s*[^\w]*\s*verbindlich\s*\)?\.?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    public static bool IsPlaceholderOrInvalid(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return true;
        var t = text.Trim();
        // Any text shorter than 12 characters after trimming is rejected, so "Fix the bug" (11
        // characters) counts as invalid.
        if (t.Length < 12)
            return true;
        if (PlaceholderPattern.IsMatch(t))
            return true;
        if (t.Contains("verbindlich", StringComparison.OrdinalIgnoreCase)
            && t.Contains("Nutzer", StringComparison.OrdinalIgnoreCase)
            && t.Length < 48)
            return true;
        return false;
    }

    /// <summary>Wählt gültige Eingabe: Prompt → Beschreibung → Titel.</summary>
    public static string ResolveForCompile(string? rawInput, string? taskTitle, string? taskDescription)
    {
        if (!IsPlaceholderOrInvalid(rawInput))
            return rawInput!.Trim();
        if (!IsPlaceholderOrInvalid(taskDescription))
            return taskDescription!.Trim();
        if (!IsPlaceholderOrInvalid(taskTitle))
            return taskTitle!.Trim();
        // If all three are unusable, the trimmed raw input is returned anyway, and it may be
        // empty.
        return rawInput?.Trim() ?? "";
    }

    /// <summary>Extrahiert den Nutzerauftrag aus dem Abschnitt ## Aufgabe der kompilierten Datei.</summary>
    public static string ExtractUserTextFromCompiledMarkdown(string markdown)
    {
        const string marker = "## Aufgabe";
        var idx = markdown.IndexOf(marker, StringComparison.Ordinal);
        if (idx < 0)
            return "";
        var start = idx + marker.Length;
        // The section ends at the next line that begins with "## "; without one, it runs to the
        // end of the text.
        var end = markdown.IndexOf("\n## ", start, StringComparison.Ordinal);
        var chunk = end > start ? markdown[start..end] : markdown[start..];
        var lines = chunk.Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0);
        // Only the first surviving line is returned, trimmed and cut to 2000 characters plus an
        // ellipsis; deeper headings such as "### x" also start with "##" and are skipped.
        foreach (var line in lines)
        {
            if (IsPlaceholderOrInvalid(line))
                continue;
            if (line.StartsWith("##", StringComparison.Ordinal))
                continue;
            return line.Length > 2000 ? line[..2000] + "…" : line;
        }
        return "";
    }
}
