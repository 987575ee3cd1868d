/*
 * Keeps one JSON document of external token usage under the analytics root and combines it with
 * RAG analytics into an overall balance. A manual Save replaces the token total, note and update
 * time and carries every import field over from the stored document. SaveFromImport writes a whole
 * document as given, and RememberImportFolder changes only the last import folder. A file that
 * cannot be read counts as an empty document.
 */
using System.IO;
using System.Text.Json;
using GalriVo.Models;

namespace GalriVo.Services;

/// <summary>Manuelle Cursor-Token + exportierbare Kombi-Bilanz.</summary>
public static class ExternalTokenUsageStore
{
    /// <summary>
    /// No null-ignore condition here, so null properties are written out as null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static string FilePath => Path.Combine(RagAnalyticsService.AnalyticsRoot, "external-usage.json");

    public static ExternalTokenUsageDocument Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return new ExternalTokenUsageDocument();
            return JsonSerializer.Deserialize<ExternalTokenUsageDocument>(File.ReadAllText(FilePath), JsonOptions)
                ?? new ExternalTokenUsageDocument();
        }
        catch
        {
            return new ExternalTokenUsageDocument();
        }
    }

    /// <summary>
    /// Negative totals are clamped to 0, and UpdatedUtc is stored as a round-trip ("O") string.
    /// </summary>
    public static void Save(long cursorTokensTotal, string? note = null)
    {
        Directory.CreateDirectory(RagAnalyticsService.AnalyticsRoot);
        // If the stored file cannot be read, Load returns an empty document, so the carried-over
        // import fields are written back as their defaults.
        var previous = Load();
        var doc = new ExternalTokenUsageDocument
        {
            CursorTokensTotal = Math.Max(0, cursorTokensTotal),
            UpdatedUtc = DateTime.UtcNow.ToString("O"),
            Note = note,
            CursorTokensAllTime = previous.CursorTokensAllTime,
            EventCount = previous.EventCount,
            EventCountAllTime = previous.EventCountAllTime,
            FilterSinceUtc = previous.FilterSinceUtc,
            FirstEventUtc = previous.FirstEventUtc,
            LastEventUtc = previous.LastEventUtc,
            SourceFiles = previous.SourceFiles,
            ImportSignature = previous.ImportSignature,
            LastImportFolder = previous.LastImportFolder
        };
        File.WriteAllText(FilePath, JsonSerializer.Serialize(doc, JsonOptions));
    }

    /// <summary>Schreibt einen vollständigen Import (CSV/JSONL) in die Nutzungsdatei.</summary>
    public static void SaveFromImport(ExternalTokenUsageDocument doc)
    {
        Directory.CreateDirectory(RagAnalyticsService.AnalyticsRoot);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(doc, JsonOptions));
    }

    public static void RememberImportFolder(string folderPath)
    {
        // A blank or nonexistent folder is ignored without touching the file.
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            return;
        var doc = Load();
        doc.LastImportFolder = folderPath;
        SaveFromImport(doc);
    }

    /// <summary>
    /// Globale Bilanz: Cursor (manuell oder Import) + nur Board-RAG-Tokens + RAG-Ersparnis.
    /// Kein Claude-Transcript-Schätzwert in der Hauptrechnung.
    /// </summary>
    public static GlobalTokenBalance BuildGlobalBalance(RagAnalyticsSummary rag, long transcriptEstimate = 0)
    {
        // Example: 1000 Cursor tokens, 200 RAG tokens used and 300 saved give 1200 used and 1500
        // hypothetical, so the saving is 100 × 300 / 1500 = 20.0 %; with nothing used or saved,
        // the percentage is 0.
        var external = Load();
        var localUsed = rag.TotalRagTokens;
        var localSaved = rag.TotalSavedVsRulesHits;
        var globalUsed = external.CursorTokensTotal + localUsed;
        var hypothetical = globalUsed + localSaved;
        var savingsPct = hypothetical > 0
            ? Math.Round(100.0 * localSaved / hypothetical, 1)
            : 0;

        return new GlobalTokenBalance
        {
            ExternalTokensUsed = external.CursorTokensTotal,
            LocalRagTokensUsed = localUsed,
            LocalRagTokensSaved = localSaved,
            GlobalTokensUsed = globalUsed,
            HypotheticalTotalTokens = hypothetical,
            GlobalSavingsPercentage = savingsPct,
            HasExternalEntry = external.CursorTokensTotal > 0,
            ExternalUpdatedUtc = external.UpdatedUtc,
            ExternalNote = external.Note,
            TranscriptEstimateTokens = transcriptEstimate
        };
    }
}
