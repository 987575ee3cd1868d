/*
 * Names the two transcript sources and builds their display label, lowercasing the Whisper model
 * name and defaulting an empty one to tiny.
 */
namespace GalriVo.Services;

/// <summary>Quellen für das Transkript innerhalb der YouTube-Schnelleingabe.</summary>
public static class YouTubeTranscriptSources
{
    public const string YouTubeOriginal = "youtube";
    public const string Whisper = "whisper";

    /// <summary>
    /// Any source other than youtube is labelled as Whisper; for example, ("whisper", " Base ")
    /// gives "Whisper base".
    /// </summary>
    public static string DisplayLabel(string source, string? model) =>
        source == YouTubeOriginal
            ? "YouTube (Original)"
            : $"Whisper {(string.IsNullOrWhiteSpace(model) ? "tiny" : model.Trim().ToLowerInvariant())}";

    public static string NormalizeWhisperModel(string? model) =>
        string.IsNullOrWhiteSpace(model) ? "tiny" : model.Trim().ToLowerInvariant();
}
