/*
 * Turns text pasted from YouTube's transcript panel into plain content. Lines are trimmed, panel
 * heading and chapter lines are dropped, leading timestamps are cut, and runs of blank lines
 * collapse to a single blank line.
 */
using System.Text.RegularExpressions;

namespace GalriVo.Services;

/// <summary>Bereinigt Zeilen aus der YouTube-Transkriptansicht für den Inhalt.</summary>
public static partial class YouTubeTranscriptTextHelper
{
    public static string CleanYouTubePaste(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return "";
        }

        // Converts CRLF to LF before splitting; the result is rejoined with the platform newline.
        var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        var output = new List<string>(lines.Length);

        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0)
            {
                // A blank line is kept only after a non-blank line, so leading and repeated blanks
                // disappear; the final Trim removes any trailing blank.
                if (output.Count > 0 && output[^1].Length > 0)
                {
                    output.Add("");
                }

                continue;
            }

            if (IsBoilerplateLine(line))
            {
                continue;
            }

            line = StripLeadingTimestamp(line);
            // A line that held only a timestamp is dropped entirely and does not add a blank line.
            if (line.Length == 0)
            {
                continue;
            }

            output.Add(line);
        }

        return string.Join(Environment.NewLine, output).Trim();
    }

    private static bool IsBoilerplateLine(string line)
    {
        if (line.Equals("Transkript", StringComparison.OrdinalIgnoreCase)
            || line.Equals("Im Transkript suchen", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A line such as "Kapitel 2: Einleitung" counts as a chapter heading; it needs the prefix
        // plus a colon anywhere in the line.
        return line.StartsWith("Kapitel ", StringComparison.OrdinalIgnoreCase)
               && line.Contains(':');
    }

    private static string StripLeadingTimestamp(string line) =>
        TimestampPrefix().Replace(line, "").TrimStart();

    /// <summary>
    /// Matches a leading clock time such as 1:05 or 1:02:03, or a spoken duration such as "5
    /// Sekunden" or "2 Minuten, 3 Sekunden", together with any spaces that follow.
    /// </summary>
    [GeneratedRegex(@"^(\d{1,2}:\d{2}(?::\d{2})?|\d+\s*(?:Sekunden?|Minuten?,?\s*\d*\s*Sekunden?))\s*", RegexOptions.IgnoreCase)]
    private static partial Regex TimestampPrefix();
}
