/*
 * Lists the enabled Windows SAPI voices, sorted by culture and then by display name, and picks a
 * German one as the default. It synthesizes text on a worker thread into a timestamped WAV file
 * under the user's Documents folder. Synthesis reports its outcome as a TextToSpeechRunResult
 * instead of throwing, and deletes any partial file on cancellation or error. Narration for a
 * fixed script comes from a Markdown table at one of two candidate paths, with a built-in German
 * text used when no file exists or no row qualifies.
 */
using System.IO;
using System.Speech.Synthesis;
using System.Text;
using System.Text.RegularExpressions;

namespace GalriVo.Services;

/// <summary>Text-to-Speech (Windows SAPI) für 30-Sekunden-IT-Skript.</summary>
public static class TextToSpeechService
{
    /// <summary>
    /// Recomputed on every access; SynthesizeToWavAsync creates the folder before writing into it.
    /// </summary>
    public static string OutputDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "AgentBoard",
        "TextToSpeech");

    public static IReadOnlyList<TtsVoiceOption> GetInstalledVoices()
    {
        using var synth = new SpeechSynthesizer();
        var list = new List<TtsVoiceOption>();
        foreach (var voice in synth.GetInstalledVoices())
        {
            if (!voice.Enabled)
                continue;
            var info = voice.VoiceInfo;
            list.Add(new TtsVoiceOption
            {
                VoiceName = info.Name,
                DisplayName = $"{info.Name} ({info.Culture.TwoLetterISOLanguageName}, {info.Gender})",
                Culture = info.Culture.Name
            });
        }

        // Sorting by culture first groups voices by language, e.g. all de-DE entries before en-US,
        // and ties are ordered by display name.
        return list
            .OrderBy(v => v.Culture, StringComparer.OrdinalIgnoreCase)
            .ThenBy(v => v.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Relies on the sorted order: the first voice whose culture begins with "de" wins, otherwise
    /// the first voice at all, and null only for an empty list.
    /// </summary>
    public static TtsVoiceOption? PickDefaultGermanVoice(IReadOnlyList<TtsVoiceOption> voices) =>
        voices.FirstOrDefault(v => v.Culture.StartsWith("de", StringComparison.OrdinalIgnoreCase))
        ?? voices.FirstOrDefault();

    public static async Task<TextToSpeechRunResult> SynthesizeToWavAsync(
        string text,
        string voiceName,
        int rate,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(text))
            return TextToSpeechRunResult.Fail("Kein Text eingegeben.");

        Directory.CreateDirectory(OutputDirectory);
        // Takes at most the first 40 characters of the trimmed text and replaces every character
        // that is not a word character or hyphen with an underscore, e.g. "Hallo Welt!" becomes
        // "Hallo_Welt_".
        var safeTitle = Regex.Replace(
            text.Trim()[..Math.Min(40, text.Trim().Length)],
            @"[^\w\-]",
            "_");
        if (string.IsNullOrWhiteSpace(safeTitle))
            safeTitle = "sprache";

        var fileName = $"tts_{DateTime.Now:yyyyMMdd-HHmmss}_{safeTitle}.wav";
        var outPath = Path.Combine(OutputDirectory, fileName);

        try
        {
            // Speak blocks, so synthesis runs on the thread pool; the token is checked only before
            // the synthesizer starts, and a token already cancelled makes Task.Run throw an
            // OperationCanceledException, which is caught below.
            await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                using var synth = new SpeechSynthesizer();
                if (!string.IsNullOrWhiteSpace(voiceName))
                {
                    try
                    {
                        // An unknown or unusable voice name throws here; the exception is
                        // swallowed and the synthesizer keeps its default voice.
                        synth.SelectVoice(voiceName);
                    }
                    catch
                    {
                        /* fallback default */
                    }
                }

                // SAPI accepts rates from -10 to 10, so out-of-range input is clamped, e.g. 15
                // becomes 10.
                synth.Rate = Math.Clamp(rate, -10, 10);
                synth.SetOutputToWaveFile(outPath);
                synth.Speak(text.Trim());
                // Detaches output from the file so the WAV is completed and released before the
                // existence and size checks below.
                synth.SetOutputToNull();
            }, cancellationToken);

            if (!File.Exists(outPath))
                return TextToSpeechRunResult.Fail("WAV-Datei wurde nicht erzeugt.");

            var info = new FileInfo(outPath);
            return TextToSpeechRunResult.Success(outPath, info.Length);
        }
        catch (OperationCanceledException)
        {
            // Removes a possibly partial WAV; TryDelete ignores failures, so the Cancelled result
            // is still returned.
            TryDelete(outPath);
            return TextToSpeechRunResult.Cancelled();
        }
        catch (Exception ex)
        {
            TryDelete(outPath);
            return TextToSpeechRunResult.Fail(ex.Message);
        }
    }

    /// <summary>
    /// Candidates are tried in order, first relative to the app root and then a fixed absolute
    /// path; GetFullPath resolves the ".." segments.
    /// </summary>
    public static string? ResolveVideoScriptPath()
    {
        var candidates = new[]
        {
            Path.Combine(AppDiagnostics.AppRootDirectory, "..", "LorbeRoExplorer_V1", "tools", "it", "sdk", "Video-Skript-30s.md"),
            @"C:\Projekte\LorbeRoExplorer_V1\tools\it\sdk\Video-Skript-30s.md"
        };
        foreach (var candidate in candidates)
        {
            var full = Path.GetFullPath(candidate);
            if (File.Exists(full))
                return full;
        }

        return null;
    }

    /// <summary>
    /// Markdown narration is used when it yields non-blank text; otherwise the built-in paragraphs,
    /// separated by blank lines, are returned.
    /// </summary>
    public static string LoadVideoItScriptNarration()
    {
        var mdPath = ResolveVideoScriptPath();
        if (mdPath is not null)
        {
            var md = File.ReadAllText(mdPath, Encoding.UTF8);
            var extracted = TryExtractNarrationFromMarkdown(md);
            if (!string.IsNullOrWhiteSpace(extracted))
                return extracted;
        }

        return ("Nach einem Windows-Update meldet sich manchmal ein User: LorbeRo findet nichts, oder die KI antwortet nicht. Als IT brauchen Sie kein Ratespiel.\r\n\r\n"
            + "Wir laden das LorbeRo-SDK — fertige Befehle statt komplizierter URLs. Voraussetzung: App läuft, Pro-Lizenz, Agent-API aktiv.\r\n\r\n"
            + "Get-LkiHealth zeigt sofort App, Ollama, WebView2 und Index. Alles grün? Fertig.\r\n\r\n"
            + "Index defekt? Repair-LkiIndex. Ollama down? Restart-LkiOllama. Gezielt reparieren — nicht blind neu installieren.\r\n\r\n"
            + "Für das Ticket: Export-LkiDiagnostics — Diagnose-ZIP, bereinigt, ohne Cloud-Upload.\r\n\r\n"
            + "Test-LkiInstallation — grün, User arbeitet weiter. LorbeRo: IT-tauglich, hundert Prozent lokal.").Trim();
    }

    /// <summary>
    /// Keeps table rows that start with "|" but are not "|---" separators, have at least three
    /// non-empty cells and whose first cell lacks "Zeit". From each such row it takes the last cell
    /// without surrounding quotes, if that is longer than 20 characters. Kept lines are joined with
    /// blank lines; returns null when no row qualifies.
    /// </summary>
    private static string? TryExtractNarrationFromMarkdown(string md)
    {
        // Splitting on '\n' leaves a trailing '\r' in CRLF files, and the Trim below removes it.
        var lines = md.Split('\n');
        var parts = new List<string>();
        foreach (var line in lines)
        {
            var t = line.Trim();
            if (!t.StartsWith('|') || t.StartsWith("|---", StringComparison.Ordinal))
                continue;
            var cells = t.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (cells.Length < 3)
                continue;
            if (cells[0].Contains("Zeit", StringComparison.OrdinalIgnoreCase))
                continue;
            var narration = cells[^1].Trim().Trim('"');
            if (narration.Length > 20)
                parts.Add(narration);
        }

        return parts.Count > 0 ? string.Join("\n\n", parts) : null;
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            /* ignore */
        }
    }
}

/// <summary>
/// Ok is true only via Success; Cancelled sets WasCancelled with Ok false and a fixed message,
/// while Fail carries the error text.
/// </summary>
public sealed class TextToSpeechRunResult
{
    public bool Ok { get; init; }
    public bool WasCancelled { get; init; }
    public string? OutputPath { get; init; }
    public long FileBytes { get; init; }
    public string? ErrorMessage { get; init; }

    public static TextToSpeechRunResult Success(string path, long bytes) => new()
    {
        Ok = true,
        OutputPath = path,
        FileBytes = bytes
    };

    public static TextToSpeechRunResult Fail(string message) => new()
    {
        Ok = false,
        ErrorMessage = message
    };

    public static TextToSpeechRunResult Cancelled() => new()
    {
        WasCancelled = true,
        ErrorMessage = "Abgebrochen."
    };
}

/// <summary>An installed voice as offered in the voice combo boxes.</summary>
public sealed class TtsVoiceOption
{
    public string VoiceName { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Culture { get; init; } = "";

    /// <summary>
    /// Returning DisplayName lets a combo box show the readable label without a display-member
    /// setting.
    /// </summary>
    public override string ToString() => DisplayName;
}
