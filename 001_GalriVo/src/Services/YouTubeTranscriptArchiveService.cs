/*
 * Each public method that reads or rewrites index.json takes Gate, reads the whole document,
 * changes it in memory and writes it back whole. Save and the disk seeding both go through
 * WriteEntry, which writes the body file before the entry is added to the index. Ids come from
 * NewId and also name each body file.
 */
using System.Text.Json;
using GalriVo.Models;

namespace GalriVo.Services;

/// <summary>
/// Transcript archive below the board root: index.json (YouTubeTranscriptArchiveDocument) and one
/// text file per entry beside it.
/// </summary>
public static class YouTubeTranscriptArchiveService
{
    /// <summary>
    /// Case-insensitive reading lets an index with other property casing still load, while writing
    /// always uses camel case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Serialises the read-modify-write of index.json among threads of this process.
    /// </summary>
    private static readonly object Gate = new();

    public static string ArchiveRoot => Path.Combine(BoardStore.BoardRoot, "youtube-transcripts");

    public static string IndexPath => Path.Combine(ArchiveRoot, "index.json");

    /// <summary>
    /// Entries from before the source was recorded came only from Whisper runs; they get that
    /// source, and an id where none was kept. The index is written only when something changed.
    /// </summary>
    public static void MigrateLegacyEntries()
    {
        lock (Gate)
        {
            // A missing or unreadable index leaves nothing to migrate, and nothing is written.
            var doc = TryReadIndex();
            if (doc is null)
                return;

            var changed = false;
            foreach (var entry in doc.Entries)
            {
                if (string.IsNullOrWhiteSpace(entry.Source))
                {
                    entry.Source = YouTubeTranscriptSources.Whisper;
                    entry.Model = YouTubeTranscriptSources.NormalizeWhisperModel(entry.Model);
                    changed = true;
                }

                if (string.IsNullOrWhiteSpace(entry.Id))
                {
                    // The id is derived from the entry's own CreatedUtc, so migrated ids carry
                    // their creation time.
                    entry.Id = NewId(entry.CreatedUtc);
                    changed = true;
                }
            }

            if (changed)
                WriteIndex(doc);
        }
    }

    /// <summary>
    /// With an empty archive, adopts the TXT files already in the Whisper output folder, each
    /// dated by its last write time.
    /// </summary>
    public static void EnsureSeedFromDiskIfEmpty()
    {
        lock (Gate)
        {
            // Monitor locks are reentrant, so LoadEntries taking Gate again here does not block.
            // An unreadable index also counts as empty at this point.
            if (LoadEntries().Count > 0 || !Directory.Exists(YouTubeTranscriptService.OutputDirectory))
                return;

            var doc = new YouTubeTranscriptArchiveDocument();
            foreach (var file in new DirectoryInfo(YouTubeTranscriptService.OutputDirectory).GetFiles("*.txt"))
            {
                var body = File.ReadAllText(file.FullName);
                if (string.IsNullOrWhiteSpace(body))
                    continue;

                // The file name without its extension becomes the title, and url, language and
                // model stay empty. The text is copied under a new id, and the original path is
                // kept as SourceFilePath.
                doc.Entries.Add(WriteEntry(Path.GetFileNameWithoutExtension(file.Name), "", "",
                    YouTubeTranscriptSources.Whisper, "", body, file.FullName, file.LastWriteTimeUtc));
            }

            // When every TXT file is blank, no index is written, so the next call looks at the
            // folder again.
            if (doc.Entries.Count > 0)
                WriteIndex(doc);
        }
    }

    /// <summary>Newest first; a missing or unreadable index gives an empty list.</summary>
    public static List<YouTubeTranscriptArchiveEntry> LoadEntries()
    {
        lock (Gate)
        {
            // The sort works on a copy, and index.json keeps its append order.
            return (TryReadIndex()?.Entries ?? []).OrderByDescending(e => e.CreatedUtc).ToList();
        }
    }

    /// <summary>Null when the entry's text file is gone.</summary>
    public static string? ReadBody(YouTubeTranscriptArchiveEntry entry)
    {
        // With an empty BodyFile this path is the archive root itself, and the check below rejects
        // it before any read.
        var path = Path.Combine(ArchiveRoot, entry.BodyFile);
        return string.IsNullOrWhiteSpace(entry.BodyFile) || !File.Exists(path) ? null : File.ReadAllText(path);
    }

    public static bool Delete(string id)
    {
        lock (Gate)
        {
            var doc = TryReadIndex();
            var entry = doc?.Entries.FirstOrDefault(e => e.Id == id);
            if (doc is null || entry is null)
                return false;

            // The index is written before the body file is deleted, so if the delete throws, the
            // entry is already gone from the index.
            doc.Entries.Remove(entry);
            WriteIndex(doc);
            if (!string.IsNullOrWhiteSpace(entry.BodyFile))
                File.Delete(Path.Combine(ArchiveRoot, entry.BodyFile));
            return true;
        }
    }

    public static YouTubeTranscriptArchiveEntry Save(
        string title,
        string url,
        string language,
        string source,
        string model,
        string body,
        string? sourceFilePath)
    {
        lock (Gate)
        {
            // An unreadable index is started anew rather than blocking the save.
            var doc = TryReadIndex() ?? new YouTubeTranscriptArchiveDocument();
            // The body file exists before the entry joins the index, so on this path the index
            // never lists an unwritten body.
            var entry = WriteEntry(title, url, language, source, model, body, sourceFilePath, DateTime.UtcNow);
            doc.Entries.Add(entry);
            WriteIndex(doc);
            return entry;
        }
    }

    private static YouTubeTranscriptArchiveEntry WriteEntry(
        string title,
        string url,
        string language,
        string source,
        string model,
        string body,
        string? sourceFilePath,
        DateTime createdUtc)
    {
        var id = NewId(createdUtc);
        Directory.CreateDirectory(ArchiveRoot);
        File.WriteAllText(Path.Combine(ArchiveRoot, id + ".txt"), body);
        return new YouTubeTranscriptArchiveEntry
        {
            Id = id,
            Title = title,
            Url = url,
            Source = source,
            Model = model,
            Language = language,
            CreatedUtc = createdUtc,
            BodyFile = id + ".txt",
            SourceFilePath = sourceFilePath
        };
    }

    /// <summary>
    /// This is a second-precision timestamp, then a hyphen and the first 8 hex digits of a new
    /// GUID. That gives 24 characters, and two saves in the same second still get distinct ids.
    /// </summary>
    private static string NewId(DateTime createdUtc) =>
        $"{createdUtc:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..8]}";

    private static YouTubeTranscriptArchiveDocument? TryReadIndex()
    {
        try
        {
            return File.Exists(IndexPath)
                ? JsonSerializer.Deserialize<YouTubeTranscriptArchiveDocument>(File.ReadAllText(IndexPath), JsonOptions)
                : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            // Callers treat null as a missing index; Save then starts a new document and
            // overwrites the file.
            return null;
        }
    }

    private static void WriteIndex(YouTubeTranscriptArchiveDocument doc)
    {
        Directory.CreateDirectory(ArchiveRoot);
        File.WriteAllText(IndexPath, JsonSerializer.Serialize(doc, JsonOptions));
    }
}
