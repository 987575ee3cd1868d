/*
 * Persists up to 40 compiled prompt entries as camelCase JSON under the user profile, and offers
 * lookup, append, duplicate detection and removal over them. The lookups FindDuplicate and
 * GetLatestForTask go through LoadEntries, which sorts newest first by comparing Utc strings
 * ordinally. The mutating methods instead read, change and rewrite the whole file themselves.
 * PurgeTaskArtifacts extends task removal to the dispatch queue and to prompt files kept by other
 * services. ClearLastCompiledArtifacts deletes the last-compiled outputs without touching the
 * history.
 */
using System.IO;
using System.Text.Json;
using GalriVo.Models;

namespace GalriVo.Services;

/// <summary>Letzte kompilierte Gegenüberstellungen (Persistenz über Neustart).</summary>
public static class PromptCompilerHistoryStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// The cap is applied on load, on append and after deduplication, and entries beyond it are
    /// dropped from view or from the file.
    /// </summary>
    private const int MaxEntries = 40;

    public static string HistoryPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".cursor", "global-knowledge", "rag-analytics", "compile-history.json");

    public static IReadOnlyList<PromptCompilerHistoryEntry> LoadEntries()
    {
        try
        {
            if (!File.Exists(HistoryPath))
                return Array.Empty<PromptCompilerHistoryEntry>();
            var json = File.ReadAllText(HistoryPath);
            var doc = JsonSerializer.Deserialize<PromptCompilerHistoryDocument>(json, JsonOptions)
                      ?? new PromptCompilerHistoryDocument();
            // Utc is compared as a string, so the newest-first order holds only as far as the
            // stored text sorts chronologically; a missing, unreadable or malformed file yields an
            // empty list.
            return doc.Entries
                .OrderByDescending(e => e.Utc, StringComparer.Ordinal)
                .Take(MaxEntries)
                .ToList();
        }
        catch
        {
            return Array.Empty<PromptCompilerHistoryEntry>();
        }
    }

    public static void Append(PromptCompilerHistoryEntry entry)
    {
        // Unlike LoadEntries, any read, parse or write failure here propagates to the caller.
        Directory.CreateDirectory(Path.GetDirectoryName(HistoryPath)!);
        var doc = File.Exists(HistoryPath)
            ? JsonSerializer.Deserialize<PromptCompilerHistoryDocument>(File.ReadAllText(HistoryPath), JsonOptions)
              ?? new PromptCompilerHistoryDocument()
            : new PromptCompilerHistoryDocument();
        // The new entry goes to the front, and the list is cut to its first 40 in stored order
        // rather than re-sorted by Utc.
        doc.Entries.Insert(0, entry);
        if (doc.Entries.Count > MaxEntries)
            doc.Entries = doc.Entries.Take(MaxEntries).ToList();
        File.WriteAllText(HistoryPath, JsonSerializer.Serialize(doc, JsonOptions));
    }

    public static string NormalizeUserText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "";
        var trimmed = text.Trim();
        // Splitting with a null separator array splits on any whitespace, so "  Fix   the\tBug "
        // becomes "fix the bug".
        return string.Join(' ', trimmed.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries))
            .ToLowerInvariant();
    }

    public static PromptCompilerHistoryEntry? FindDuplicate(
        string? taskId,
        string? userText,
        string? securityLevel = null)
    {
        var norm = NormalizeUserText(userText);
        if (norm.Length == 0)
            return null;
        // Returns the newest matching entry; a blank taskId matches any task, and a blank
        // securityLevel matches any level.
        return LoadEntries().FirstOrDefault(e =>
            NormalizeUserText(e.UserText) == norm
            && (string.IsNullOrWhiteSpace(taskId)
                || string.Equals(e.TaskId, taskId, StringComparison.OrdinalIgnoreCase))
            && SecurityLevelMatches(e.SecurityLevel, securityLevel));
    }

    private static bool SecurityLevelMatches(string? entryLevel, string? requestedLevel)
    {
        if (string.IsNullOrWhiteSpace(requestedLevel))
            return true;
        // Once a specific level is requested, an entry without a level never matches.
        if (string.IsNullOrWhiteSpace(entryLevel))
            return false;
        return string.Equals(
            entryLevel.Trim(),
            requestedLevel.Trim(),
            StringComparison.OrdinalIgnoreCase);
    }

    public static void Remove(string? entryId)
    {
        if (string.IsNullOrWhiteSpace(entryId) || !File.Exists(HistoryPath))
            return;
        var doc = JsonSerializer.Deserialize<PromptCompilerHistoryDocument>(File.ReadAllText(HistoryPath), JsonOptions)
                  ?? new PromptCompilerHistoryDocument();
        // Ids compare case-insensitively, and the file is rewritten even when nothing matched.
        doc.Entries.RemoveAll(e => string.Equals(e.Id, entryId, StringComparison.OrdinalIgnoreCase));
        File.WriteAllText(HistoryPath, JsonSerializer.Serialize(doc, JsonOptions));
    }

    public static int RemoveAllForTask(string? taskId)
    {
        if (string.IsNullOrWhiteSpace(taskId) || !File.Exists(HistoryPath))
            return 0;
        var doc = JsonSerializer.Deserialize<PromptCompilerHistoryDocument>(File.ReadAllText(HistoryPath), JsonOptions)
                  ?? new PromptCompilerHistoryDocument();
        var n = doc.Entries.RemoveAll(e =>
            string.Equals(e.TaskId, taskId, StringComparison.OrdinalIgnoreCase));
        // The file is rewritten only when something was removed, and the return value is that
        // count.
        if (n > 0)
            File.WriteAllText(HistoryPath, JsonSerializer.Serialize(doc, JsonOptions));
        return n;
    }

    /// <summary>Löscht last-compiled-prompt.* (ohne Verlauf).</summary>
    public static void ClearLastCompiledArtifacts()
    {
        try
        {
            if (File.Exists(PromptCompilerService.LastPromptPath))
                File.Delete(PromptCompilerService.LastPromptPath);
            var jsonPath = Path.Combine(
                Path.GetDirectoryName(PromptCompilerService.LastPromptPath)!,
                "last-compiled-prompt.json");
            if (File.Exists(jsonPath))
                File.Delete(jsonPath);
        }
        catch { }
    }

    /// <summary>Verlauf + Warteschlange + Cursor-Dateien entfernen.</summary>
    public static void PurgeTaskArtifacts(string? taskId)
    {
        // Removal from the history and the queue is not guarded, so failures there propagate; the
        // two file deletions below are guarded separately, so one failing does not skip the other.
        RemoveAllForTask(taskId);
        DispatchQueueService.Remove(taskId);
        var dispatchPath = Path.Combine(
            AgentDispatchService.DispatchFolder,
            "prompt-" + taskId + ".md");
        try
        {
            if (File.Exists(dispatchPath)) File.Delete(dispatchPath);
        }
        catch { }

        var cliPath = CursorLauncher.GetCliPromptPath(taskId);
        try
        {
            if (File.Exists(cliPath)) File.Delete(cliPath);
        }
        catch { }
    }

    /// <summary>Bereinigt Duplikate im Kompilierungsverlauf (gleiche Karte + gleicher Text).</summary>
    public static int DedupeAll()
    {
        if (!File.Exists(HistoryPath))
            return 0;
        var doc = JsonSerializer.Deserialize<PromptCompilerHistoryDocument>(File.ReadAllText(HistoryPath), JsonOptions)
                  ?? new PromptCompilerHistoryDocument();
        var kept = new List<PromptCompilerHistoryEntry>();
        var removed = 0;
        // Groups entries by task id plus normalized text, joined with a control character so the
        // two parts cannot run together, and compares the keys case-insensitively.
        foreach (var g in doc.Entries.GroupBy(
                     e => e.TaskId + "\x1f" + NormalizeUserText(e.UserText),
                     StringComparer.OrdinalIgnoreCase))
        {
            // Within a group, entries whose MetaLine lacks "wiederhergestellt" rank first (key 1
            // sorts before 0 in descending order), then the newest Utc. One entry survives per
            // group, so a group of 3 adds 2 to removed.
            var best = g.OrderByDescending(e => e.MetaLine.Contains("wiederhergestellt", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenByDescending(e => e.Utc, StringComparer.Ordinal)
                .First();
            kept.Add(best);
            removed += g.Count() - 1;
        }

        // With no duplicates, the file is left untouched.
        if (removed == 0)
            return 0;
        // Survivors are re-sorted newest first and capped, so the rewritten file may also lose
        // entries beyond 40.
        doc.Entries = kept.OrderByDescending(e => e.Utc, StringComparer.Ordinal).Take(MaxEntries)
            .ToList();
        File.WriteAllText(HistoryPath, JsonSerializer.Serialize(doc, JsonOptions));
        return removed;
    }

    public static PromptCompilerHistoryEntry? GetLatestForTask(string? taskId)
    {
        if (string.IsNullOrWhiteSpace(taskId))
            return null;
        // Relies on the newest-first order from LoadEntries, so the first match is the latest
        // entry for the task among the 40 kept.
        return LoadEntries()
            .FirstOrDefault(e =>
                string.Equals(e.TaskId, taskId, StringComparison.OrdinalIgnoreCase));
    }
}
