namespace GalriVo.Models;

public sealed class YouTubeTranscriptArchiveDocument
{
    /// <summary>
    /// Schema version of the archive file, starting at 1 for new documents.
    /// </summary>
    public int Version { get; set; } = 1;
    public List<YouTubeTranscriptArchiveEntry> Entries { get; set; } = new();
}
