/*
 * Wraps an archive entry for display: every property is read from the entry once in the
 * constructor and never refreshed, and the date, source label and summary strings are precomputed
 * there.
 */
using GalriVo.Models;
using GalriVo.Services;

namespace GalriVo.ViewModels;

public sealed class YouTubeTranscriptArchiveItemViewModel
{
    public YouTubeTranscriptArchiveItemViewModel(YouTubeTranscriptArchiveEntry entry)
    {
        Entry = entry;
        Id = entry.Id;
        Title = entry.Title;
        Url = entry.Url;
        Source = entry.Source;
        Model = entry.Model;
        Language = entry.Language;
        // Source and model together form the label through YouTubeTranscriptSources.
        SourceDisplay = YouTubeTranscriptSources.DisplayLabel(entry.Source, entry.Model);
        // Stored UTC time is converted to the machine's local zone before formatting.
        CreatedDisplay = entry.CreatedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
        Summary = $"{CreatedDisplay} · {SourceDisplay} · {Language}";
    }

    public YouTubeTranscriptArchiveEntry Entry { get; }

    public string Id { get; }

    public string Title { get; }

    public string Url { get; }

    public string Source { get; }

    public string Model { get; }

    public string SourceDisplay { get; }

    public string Language { get; }

    public string CreatedDisplay { get; }

    public string Summary { get; }

    /// <summary>
    /// Recomputes on each read the same text that Summary stored at construction.
    /// </summary>
    public string Meta => $"{CreatedDisplay} · {SourceDisplay} · {Language}";
}
