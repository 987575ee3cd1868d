/*
 * Finds Cursor usage CSV exports in the user's folders, copies them into an archive folder under
 * the analytics root, and parses every archived CSV together into usage events with duplicate
 * timestamps removed. Control runs from discovery through ImportNewFilesAndMergeArchive, which
 * validates the headers, remembers the source folder and copies the files, and then into
 * ImportFiles. Under a shared lock, ImportFiles compares a signature of the file set with the one
 * in ExternalTokenUsageStore and skips parsing when nothing changed. Otherwise it sums tokens,
 * both overall and from an optional cutoff onward, and saves the totals back to the store.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using GalriVo.Models;

namespace GalriVo.Services;

/// <summary>
/// Importiert Cursor-Dashboard-CSVs: alle gefundenen usage-events-*.csv bei jedem Öffnen,
/// Neue → archiv CSV-Dateien, Merge + RAG-Intervall-Filter.
/// </summary>
public static class CursorUsageCsvImporter
{
    /// <summary>
    /// Serializes ImportFiles, so the store's load, compare and save sequence never interleaves
    /// between two concurrent imports.
    /// </summary>
    private static readonly object ImportLock = new();

    /// <summary>
    /// Discovery excludes this folder, so copies already in the archive are never picked up again
    /// as new downloads.
    /// </summary>
    public static string CursorUsageArchiveDir =>
        Path.Combine(RagAnalyticsService.AnalyticsRoot, "cursor-usage");

    /// <summary>
    /// The given downloads folder is searched in addition to the default folders; it does not
    /// replace them.
    /// </summary>
    public static ImportResult TryImportFromDownloads(string? downloadsDir = null, string? filterSinceUtc = null, bool forceReload = false)
        => TryImportDiscovered(filterSinceUtc, forceReload, downloadsDir);

    /// <summary>Sucht usage-events-*.csv in Downloads, Desktop, Dokumente, zuletzt importiertem Ordner.</summary>
    public static ImportResult TryImportDiscovered(string? filterSinceUtc = null, bool forceReload = false, string? extraSearchDir = null)
    {
        // The result is ordered oldest write time first; an empty result lists every searched
        // folder in the error text.
        var found = DiscoverUsageCsvFiles(extraSearchDir);
        if (found.Length == 0)
        {
            var searched = string.Join(", ", GetSearchDirectories(extraSearchDir));
            return new ImportResult
            {
                Error =
                    "Keine usage-events-*.csv gefunden.\n\n" +
                    $"Durchsucht: {searched}\n\n" +
                    "Cursor speichert den Export oft nicht in Downloads — bitte „Datei wählen…“ oder CSV auf die Karte ziehen."
            };
        }

        // Every discovered file is passed on, including ones archived earlier; CopyToArchive skips
        // identical copies and the signature check then avoids a re-parse.
        return ImportNewFilesAndMergeArchive(found, filterSinceUtc, forceReload);
    }

    /// <summary>usage-events-*.csv in bekannten Ordnern (archiv ausgeschlossen), sortiert nach Änderungszeit.</summary>
    public static string[] DiscoverUsageCsvFiles(string? extraSearchDir = null)
    {
        // Keys are full paths compared case-insensitively, so a file reached through two search
        // folders counts once; the value is kept only for sorting.
        var seen = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        var archiveDir = Path.GetFullPath(CursorUsageArchiveDir);

        foreach (var dir in GetSearchDirectories(extraSearchDir))
        {
            if (!Directory.Exists(dir))
                continue;
            // Covers a remembered or extra folder that points at the archive itself.
            if (string.Equals(Path.GetFullPath(dir), archiveDir, StringComparison.OrdinalIgnoreCase))
                continue;

            foreach (var path in Directory.GetFiles(dir, "usage-events-*.csv", SearchOption.TopDirectoryOnly))
            {
                var full = Path.GetFullPath(path);
                // Appending the separator keeps a sibling folder whose name merely starts with the
                // archive name from being excluded.
                if (full.StartsWith(archiveDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (string.Equals(full, archiveDir, StringComparison.OrdinalIgnoreCase))
                    continue;
                seen[full] = File.GetLastWriteTimeUtc(full);
            }
        }

        // Sorted by last write UTC, so a file written yesterday comes before one written today.
        return seen.OrderBy(kv => kv.Value).Select(kv => kv.Key).ToArray();
    }

    /// <summary>Suchordner (Downloads, Desktop, Dokumente, letzter Import-Ordner).</summary>
    public static string[] GetSearchDirectories(string? extraSearchDir = null)
    {
        // Downloads is built from the profile path, while Desktop and Documents come from the
        // special-folder API.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var dirs = new List<string>
        {
            Path.Combine(home, "Downloads"),
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };

        // The remembered folder is the one saved by ImportNewFilesAndMergeArchive on an earlier
        // import.
        var usage = ExternalTokenUsageStore.Load();
        if (!string.IsNullOrWhiteSpace(usage.LastImportFolder))
            dirs.Add(usage.LastImportFolder);
        if (!string.IsNullOrWhiteSpace(extraSearchDir))
            dirs.Add(extraSearchDir);

        // Full paths with case-insensitive Distinct drop duplicates, so a remembered folder equal
        // to Downloads appears only once.
        return dirs.Select(d => Path.GetFullPath(d)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Joins the folders with " · " and replaces the profile prefix with "~".
    /// </summary>
    public static string GetSearchDirectoriesDisplay(string? extraSearchDir = null)
        => string.Join(" · ", GetSearchDirectories(extraSearchDir).Select(ShortenPathForDisplay));

    /// <summary>Kopiert neue CSVs ins Archiv und importiert alle Archiv-CSVs zusammen.</summary>
    public static ImportResult ImportNewFilesAndMergeArchive(
        string[] newCsvPaths,
        string? filterSinceUtc = null,
        bool forceReload = false)
    {
        if (newCsvPaths.Length == 0)
            return new ImportResult { Error = "Keine CSV-Dateien angegeben." };

        // Validation is all or nothing: one file without the Date and Total Tokens headers rejects
        // the batch before anything is copied.
        var invalid = newCsvPaths.Where(p => !IsCursorUsageCsv(p)).ToArray();
        if (invalid.Length > 0)
        {
            var names = string.Join(", ", invalid.Select(Path.GetFileName));
            return new ImportResult
            {
                Error = $"Keine gültige Cursor-Usage-CSV (Spalten Date + Total Tokens): {names}"
            };
        }

        // Only the first file's folder is remembered, even when the batch comes from several
        // folders.
        var sourceDir = Path.GetDirectoryName(Path.GetFullPath(newCsvPaths[0]));
        if (!string.IsNullOrWhiteSpace(sourceDir))
            ExternalTokenUsageStore.RememberImportFolder(sourceDir);

        var archiveDir = CursorUsageArchiveDir;
        Directory.CreateDirectory(archiveDir);
        foreach (var path in newCsvPaths)
            CopyToArchive(path, archiveDir);

        // Collects usage-events-*.csv files by name plus any other CSV that passes the header
        // check. A usage-events file matches both globs, so Distinct removes the second entry, and
        // sorting by name gives a stable merge order.
        var archiveFiles = Directory.GetFiles(archiveDir, "usage-events-*.csv", SearchOption.TopDirectoryOnly)
            .Concat(Directory.GetFiles(archiveDir, "*.csv", SearchOption.TopDirectoryOnly)
                .Where(IsCursorUsageCsv))
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return ImportFiles(archiveFiles, filterSinceUtc, forceReload);
    }

    /// <summary>
    /// Unlike the merge path, this reads only usage-events-*.csv names, with no header check and no
    /// copying.
    /// </summary>
    public static ImportResult TryImportFromArchive(string? filterSinceUtc = null, bool forceReload = false)
    {
        var archiveDir = CursorUsageArchiveDir;
        if (!Directory.Exists(archiveDir))
            return new ImportResult { Error = "Noch kein CSV-Archiv — zuerst importieren oder Datei wählen." };

        var files = Directory.GetFiles(archiveDir, "usage-events-*.csv", SearchOption.TopDirectoryOnly)
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (files.Length == 0)
            return new ImportResult { Error = "Archiv enthält keine usage-events-*.csv." };

        return ImportFiles(files, filterSinceUtc, forceReload);
    }

    public static ImportResult ImportFiles(string[] csvPaths, string? filterSinceUtc = null, bool forceReload = false)
    {
        if (csvPaths.Length == 0)
            return new ImportResult { Error = "Keine CSV-Dateien angegeben." };

        lock (ImportLock)
        {
            DateTime? filterSinceUtcValue = null;
            // A cutoff that cannot be parsed silently means no filter. A value without a zone is
            // parsed as unspecified, and ToUniversalTime then treats it as local time.
            if (!string.IsNullOrWhiteSpace(filterSinceUtc)
                && DateTime.TryParse(filterSinceUtc, null, DateTimeStyles.RoundtripKind, out var fs))
                filterSinceUtcValue = fs.ToUniversalTime();

            // The signature is computed before the store is loaded, and both happen inside the
            // lock.
            var signature = BuildSignature(csvPaths);
            var existing = ExternalTokenUsageStore.Load();
            // The cache is only trusted when it holds a positive total; a stored zero always
            // forces a re-parse. The signature covers only the file set, so the stored cutoff must
            // match too: a changed filterSinceUtc alone triggers a reload.
            if (!forceReload && existing.ImportSignature == signature && existing.CursorTokensTotal > 0
                && existing.FilterSinceUtc == filterSinceUtcValue?.ToString("O"))
            {
                // Reports the stored totals. EventCount carries the all-time count and
                // EventCountSinceCutoff the filtered count, the same mapping a fresh import uses.
                return new ImportResult
                {
                    SkippedUnchanged = true,
                    SourceFiles = csvPaths.Select(Path.GetFileName!).ToArray(),
                    TokensSinceCutoff = existing.CursorTokensTotal,
                    TokensAllTime = existing.CursorTokensAllTime,
                    EventCount = existing.EventCountAllTime,
                    EventCountSinceCutoff = existing.EventCount
                };
            }

            try
            {
                // Exceptions from reading or parsing the files land in the catch below and become
                // an error result.
                var events = MergeEvents(csvPaths);
                if (events.Count == 0)
                    return new ImportResult { Error = "CSV enthält keine gültigen Usage-Events." };

                long allTokens = 0;
                long filteredTokens = 0;
                var filteredCount = 0;
                // The cutoff is inclusive. For events of 100 and 200 tokens with the cutoff
                // between them, allTokens is 300, filteredTokens is 200 and filteredCount is 1.
                foreach (var ev in events)
                {
                    allTokens += ev.Tokens;
                    if (filterSinceUtcValue == null || ev.Utc >= filterSinceUtcValue.Value)
                    {
                        filteredTokens += ev.Tokens;
                        filteredCount++;
                    }
                }

                // MergeEvents returns events in ascending time order and the list is not empty
                // here, so index 0 is the earliest event and ^1 the latest.
                var first = events[0].Utc.ToString("O");
                var last = events[^1].Utc.ToString("O");
                var note = filterSinceUtcValue == null
                    ? $"CSV-Import ({events.Count} Events, alle)"
                    : $"CSV-Import ({filteredCount} Events seit RAG-Start)";

                // The document is built from scratch, so LastImportFolder is copied from the
                // loaded one. With no cutoff, the total equals the all-time sum.
                ExternalTokenUsageStore.SaveFromImport(new ExternalTokenUsageDocument
                {
                    CursorTokensTotal = filterSinceUtcValue == null ? allTokens : filteredTokens,
                    CursorTokensAllTime = allTokens,
                    EventCount = filteredCount,
                    EventCountAllTime = events.Count,
                    FilterSinceUtc = filterSinceUtcValue?.ToString("O"),
                    FirstEventUtc = first,
                    LastEventUtc = last,
                    SourceFiles = csvPaths.Select(p => Path.GetFileName(p) ?? p).ToArray(),
                    ImportSignature = signature,
                    UpdatedUtc = DateTime.UtcNow.ToString("O"),
                    Note = note,
                    LastImportFolder = existing.LastImportFolder
                });

                return new ImportResult
                {
                    Imported = true,
                    TokensSinceCutoff = filterSinceUtcValue == null ? allTokens : filteredTokens,
                    TokensAllTime = allTokens,
                    EventCount = events.Count,
                    EventCountSinceCutoff = filteredCount,
                    FilterSinceUtc = filterSinceUtcValue?.ToString("O"),
                    FirstEventUtc = first,
                    LastEventUtc = last,
                    SourceFiles = csvPaths.Select(Path.GetFileName!).ToArray()
                };
            }
            catch (Exception ex)
            {
                // Only the message and the file names are returned; nothing is saved to the store.
                return new ImportResult
                {
                    Error = ex.Message,
                    SourceFiles = csvPaths.Select(Path.GetFileName!).ToArray()
                };
            }
        }
    }

    /// <summary>
    /// Files with the same name overwrite one another in the archive. A copy is skipped when the
    /// source already is the archive file, or when the archived file has the same length and write
    /// time.
    /// </summary>
    private static void CopyToArchive(string sourcePath, string archiveDir)
    {
        var name = Path.GetFileName(sourcePath);
        if (string.IsNullOrEmpty(name))
            return;

        var dest = Path.Combine(archiveDir, name);
        var sourceFull = Path.GetFullPath(sourcePath);
        var destFull = Path.GetFullPath(dest);
        if (string.Equals(sourceFull, destFull, StringComparison.OrdinalIgnoreCase))
            return;

        var sourceInfo = new FileInfo(sourceFull);
        var destInfo = new FileInfo(destFull);
        if (destInfo.Exists
            && destInfo.Length == sourceInfo.Length
            && destInfo.LastWriteTimeUtc == sourceInfo.LastWriteTimeUtc)
            return;

        CopyWithRetry(sourcePath, dest);
        // Copying the source write time makes the length and time check match on the next run, and
        // it keeps the archive signature stable.
        File.SetLastWriteTimeUtc(destFull, sourceInfo.LastWriteTimeUtc);
    }

    /// <summary>Geteilter Lesezugriff (Cursor hält CSV gelegentlich gesperrt).</summary>
    private static void CopyWithRetry(string sourcePath, string destPath)
    {
        // Makes six attempts, with waits of 80, 160, 240, 320 and 400 ms after the first five
        // IOExceptions. The when filter lets the sixth failure's IOException propagate unchanged.
        for (var attempt = 0; attempt < 6; attempt++)
        {
            try
            {
                // ReadWrite and Delete sharing lets the open succeed while another process still
                // holds the file open for writing.
                using var input = new FileStream(
                    sourcePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                using var output = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None);
                input.CopyTo(output);
                return;
            }
            catch (IOException) when (attempt < 5)
            {
                Thread.Sleep(80 * (attempt + 1));
            }
        }

        throw new IOException($"Datei ist gesperrt und konnte nicht kopiert werden: {sourcePath}");
    }

    /// <summary>
    /// The caller owns and disposes the reader. A byte order mark, if present, overrides the UTF-8
    /// default.
    /// </summary>
    private static StreamReader OpenCsvReader(string path)
    {
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
    }

    /// <summary>
    /// Only the header line is checked, for exact column names in any case. Any exception while
    /// reading counts as not a usage CSV.
    /// </summary>
    private static bool IsCursorUsageCsv(string path)
    {
        if (!File.Exists(path) || !path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            return false;

        try
        {
            using var reader = OpenCsvReader(path);
            var headerLine = reader.ReadLine();
            if (string.IsNullOrWhiteSpace(headerLine))
                return false;

            var cols = ParseCsvLine(headerLine);
            return cols.Any(c => c.Equals("Date", StringComparison.OrdinalIgnoreCase))
                   && cols.Any(c => c.Equals("Total Tokens", StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return false;
        }
    }

    private static string ShortenPathForDisplay(string path)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The profile path is matched as a plain string prefix; for example, the profile's
        // Downloads folder shows as "~" followed by "\Downloads".
        if (path.StartsWith(home, StringComparison.OrdinalIgnoreCase))
            return "~" + path[home.Length..];
        return path;
    }

    /// <summary>
    /// Sorting the paths first makes the signature independent of input order. Each file
    /// contributes its full name, length and write ticks, so adding, removing, resizing or touching
    /// any file changes the first 16 hex characters of the SHA-256 hash.
    /// </summary>
    private static string BuildSignature(IEnumerable<string> paths)
    {
        var sb = new StringBuilder();
        foreach (var path in paths.OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            var fi = new FileInfo(path);
            sb.Append(fi.FullName).Append('|').Append(fi.Length).Append('|').Append(fi.LastWriteTimeUtc.Ticks).Append(';');
        }

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()))).Substring(0, 16);
    }

    /// <summary>
    /// Events are keyed by their UTC timestamp in round-trip format. A row with the same instant in
    /// a later file, or later in the same file, replaces the earlier one, so two events at exactly
    /// the same instant collapse into one.
    /// </summary>
    private static List<UsageEvent> MergeEvents(IEnumerable<string> csvPaths)
    {
        var byKey = new Dictionary<string, UsageEvent>(StringComparer.Ordinal);

        foreach (var path in csvPaths)
        {
            foreach (var row in ReadCsvRows(path))
            {
                if (!row.TryGetValue("Date", out var dateRaw) || string.IsNullOrWhiteSpace(dateRaw))
                    continue;
                if (!row.TryGetValue("Total Tokens", out var tokRaw) || string.IsNullOrWhiteSpace(tokRaw))
                    continue;
                // Integer style with the invariant culture rejects thousands separators such as
                // "1,234", and such rows are skipped.
                if (!long.TryParse(tokRaw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var tokens))
                    continue;
                // The null provider parses with the current culture. Zone-less dates become local
                // time before conversion to UTC.
                if (!DateTime.TryParse(dateRaw, null, DateTimeStyles.RoundtripKind, out var utc))
                    continue;
                utc = utc.ToUniversalTime();
                var key = utc.ToString("O");
                byKey[key] = new UsageEvent(utc, tokens);
            }
        }

        return byKey.Values.OrderBy(e => e.Utc).ToList();
    }

    /// <summary>
    /// Rows are yielded lazily, and the reader is disposed when enumeration ends. A short row gets
    /// fewer keys, extra cells are dropped, and a repeated header name keeps the later column's
    /// value.
    /// </summary>
    private static IEnumerable<Dictionary<string, string>> ReadCsvRows(string path)
    {
        using var reader = OpenCsvReader(path);

        var headerLine = reader.ReadLine();
        if (headerLine == null)
            yield break;

        var headers = ParseCsvLine(headerLine);
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            if (string.IsNullOrWhiteSpace(line))
                continue;

            var cells = ParseCsvLine(line);
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < headers.Count && i < cells.Count; i++)
                row[headers[i]] = cells[i];
            yield return row;
        }
    }

    /// <summary>
    /// Handles quoted fields with doubled quotes, so a,"b,c","d""e" becomes a, b,c and d"e. Quotes
    /// themselves are never kept, fields cannot span lines because the input comes from ReadLine,
    /// and an empty line yields one empty cell.
    /// </summary>
    private static List<string> ParseCsvLine(string line)
    {
        var result = new List<string>();
        var cur = new StringBuilder();
        var inQuotes = false;

        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (c == '"')
            {
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    cur.Append('"');
                    i++;
                    continue;
                }

                inQuotes = !inQuotes;
                continue;
            }

            if (c == ',' && !inQuotes)
            {
                result.Add(cur.ToString());
                cur.Clear();
                continue;
            }

            cur.Append(c);
        }

        result.Add(cur.ToString());
        return result;
    }

    /// <summary>
    /// One parsed row, holding its timestamp already converted to UTC and its Total Tokens value.
    /// </summary>
    private sealed record UsageEvent(DateTime Utc, long Tokens);

    /// <summary>
    /// Exactly one of Imported, SkippedUnchanged or a non-null Error describes the outcome; on
    /// error the totals stay zero.
    /// </summary>
    public sealed class ImportResult
    {
        public bool Imported { get; init; }
        public bool SkippedUnchanged { get; init; }
        public string? Error { get; init; }
        public long TokensSinceCutoff { get; init; }
        public long TokensAllTime { get; init; }
        public int EventCount { get; init; }
        public int EventCountSinceCutoff { get; init; }
        public string? FilterSinceUtc { get; init; }
        public string? FirstEventUtc { get; init; }
        public string? LastEventUtc { get; init; }
        public string[] SourceFiles { get; init; } = Array.Empty<string>();
    }
}
