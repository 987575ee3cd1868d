namespace GalriVo.Models;

public sealed class YouTubeTranscriptArchiveDocument
{
    /// <summary>
    /// Schema version of the archive file, starting at 1 for new documents.
    /// </summary>
    public int Version { get; set; } = 1;
    public List<YouTubeTranscriptArchiveEntry> Entries { get; set; } = new();
}

/// <summary>One archived transcript; its text is kept in its own file, BodyFile, beside the index.</summary>
public sealed class YouTubeTranscriptArchiveEntry
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Url { get; set; } = "";
    /// <summary>YouTubeTranscriptSources.YouTubeOriginal or .Whisper.</summary>
    public string Source { get; set; } = "";
    public string Model { get; set; } = "";
    public string Language { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    /// <summary>File name of the text below the archive folder.</summary>
    public string BodyFile { get; set; } = "";
    /// <summary>The Whisper TXT the text came from, if any.</summary>
    public string? SourceFilePath { get; set; }
}
