/*
 * Keeps the task board and its archive as JSON files under one root folder, and refuses to
 * overwrite a file whose last read failed. Each successful read registers the returned document
 * with its full path, that path's current read generation and a serialized snapshot. A save only
 * goes ahead while that registration still matches, so only documents from LoadBoard, LoadArchive
 * or ReadDocument can be written. A failed read blocks saving for that path, raises its generation
 * and may copy the file aside; a later good read lifts the block, but documents read before the
 * failure stay unsavable. StorageGate serializes reads and writes within the process.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalriVo.Models;

namespace GalriVo.Services;

public static class BoardStore
{
    /// <summary>
    /// The same options serve reading, writing and the snapshots, so a snapshot comparison sees
    /// exactly the text that would be written.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Generation is the path's read generation when the document was read; Snapshot is the
    /// serialized form after the last load or save, which SaveBoard uses to skip unchanged writes.
    /// </summary>
    private sealed record LoadedDocument(string Path, long Generation)
    {
        public string Snapshot { get; set; } = "";
    }

    /// <summary>
    /// Full paths whose last read failed, mapped to their backup copy, or to an empty string when
    /// no copy was made.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> SaveBlockedByPath = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per full path, raised on every failed read starting at 1; a path that never failed counts as
    /// 0.
    /// </summary>
    private static readonly ConcurrentDictionary<string, long> ReadGenerationByPath = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by document instance, so a copy or a separately deserialized document never counts as
    /// loaded, and entries do not keep documents alive.
    /// </summary>
    private static readonly ConditionalWeakTable<BoardDocument, LoadedDocument> LoadedDocuments = new();
    private static readonly object StorageGate = new();
    /// <summary>
    /// RequiresReload is true when the caller's document is no longer valid for saving and must be
    /// loaded again; it is false when the file itself is blocked.
    /// </summary>
    public sealed class StorageBlockedException(string message, bool requiresReload = false) : InvalidOperationException(message)
    {
        public bool RequiresReload { get; } = requiresReload;
    }

    /// <summary>Technischer Entwicklungspfad (privat, nicht per Button öffentlich wählbar).</summary>
    private const string DevBoardRoot = @"C:\Projekte\.agent-board";

    /// <summary>Board-Pfad mit Fallback: Umgebungsvariable → Entwicklungspfad (wenn vorhanden) → LocalApplicationData.</summary>
    public static string BoardRoot
    {
        get
        {
            // Evaluated on every access, so a changed variable or a newly created development
            // folder applies at once.
            var env = Environment.GetEnvironmentVariable("LORBERO_BOARD_ROOT");
            if (!string.IsNullOrWhiteSpace(env))
                return env.Trim();

            if (Directory.Exists(DevBoardRoot))
                return DevBoardRoot;

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GalriVo",
                "board");
        }
    }

    public static string BoardPath => Path.Combine(BoardRoot, "board.json");
    public static string ArchivePath => Path.Combine(BoardRoot, "archive.json");

    /// <summary>
    /// Reading the file again refreshes the block state: a now readable file lifts an old block, an
    /// unreadable one sets it. The document read here is discarded.
    /// </summary>
    public static void EnsureBoardWritable()
    {
        if (File.Exists(BoardPath))
            ReadDocument(BoardPath);
        EnsureSaveAllowed(BoardPath);
    }

    /// <summary>
    /// Also throws with RequiresReload when doc belongs to another path or was read before a later
    /// failed read.
    /// </summary>
    public static void EnsureBoardWritable(BoardDocument doc)
    {
        EnsureBoardWritable();
        EnsureDocumentLoaded(BoardPath, doc);
    }
    public static JsonSerializerOptions BoardSerializationOptions => JsonOptions;

    /// <summary>
    /// Any failure gives null. The result is not registered, so SaveBoard rejects it.
    /// </summary>
    public static BoardDocument? TryParseBoardJson(string json)
    {
        try
        {
            var doc = JsonSerializer.Deserialize<BoardDocument>(json, JsonOptions);
            if (doc is null)
                return null;
            NormalizeAgentTasks(doc);
            return doc;
        }
        catch
        {
            return null;
        }
    }

    public static string SerializeBoard(BoardDocument doc) =>
        JsonSerializer.Serialize(doc, JsonOptions);

    /// <summary>Liest das Board-Dokument, ohne die Datei anzulegen.</summary>
    public static BoardDocument? LoadBoardReadOnly()
    {
        if (!File.Exists(BoardPath))
            return null;
        return ReadDocument(BoardPath);
    }

    public static BoardDocument LoadBoard()
    {
        // Because the file exists afterwards, ReadDocument returns null only after a failed read,
        // and then EnsureSaveAllowed throws.
        EnsureBoardExists();
        var doc = ReadDocument(BoardPath);
        EnsureSaveAllowed(BoardPath);
        doc ??= CreateEmptyBoard();
        ProjectCatalog.EnsureProjects(doc);
        ProjectCatalog.MergeMissingProjects(doc);
        // The snapshot is retaken after the project catalog changes, so those additions alone do
        // not make SaveBoard write; they are saved with the next real change.
        if (LoadedDocuments.TryGetValue(doc, out var loaded))
            loaded.Snapshot = SerializeBoard(doc);
        return doc;
    }

    public static BoardDocument LoadArchive()
    {
        // A missing archive is not an error, but an unreadable one makes EnsureSaveAllowed throw.
        var doc = File.Exists(ArchivePath) ? ReadDocument(ArchivePath) : null;
        EnsureSaveAllowed(ArchivePath);
        if (doc is not null)
            return doc;

        doc = CreateEmptyArchive();
        // The new empty archive is registered at the current generation, so it can be saved before
        // it exists on disk.
        RegisterLoadedDocument(ArchivePath, doc);
        return doc;
    }

    public static void SaveBoard(BoardDocument doc)
    {
        lock (StorageGate)
        {
        EnsureSaveAllowed(BoardPath);
        EnsureDocumentLoaded(BoardPath, doc);
        // After EnsureDocumentLoaded has passed, the entry exists, so the factory does not run;
        // the call only yields a non-null result.
        var loadedDocument = LoadedDocuments.GetValue(doc, _ => throw new InvalidOperationException());
        // An unchanged document is not written, and its UpdatedUtc stays as it was.
        if (loadedDocument.Snapshot == SerializeBoard(doc))
            return;

        doc.UpdatedUtc = DateTime.UtcNow;
        Directory.CreateDirectory(BoardRoot);
        File.WriteAllText(BoardPath, JsonSerializer.Serialize(doc, JsonOptions));
        // Taken after the UpdatedUtc stamp, so it matches the file just written.
        loadedDocument.Snapshot = SerializeBoard(doc);
        }
    }

    public static void SaveArchive(BoardDocument doc)
    {
        lock (StorageGate)
        {
        EnsureSaveAllowed(ArchivePath);
        EnsureDocumentLoaded(ArchivePath, doc);
        // Unlike SaveBoard, there is no snapshot comparison: every call stamps and writes.
        doc.UpdatedUtc = DateTime.UtcNow;
        Directory.CreateDirectory(BoardRoot);
        File.WriteAllText(ArchivePath, JsonSerializer.Serialize(doc, JsonOptions));
        }
    }

    public static int ArchiveOldDoneTasks(int olderThanDays = 14)
    {
        var active = LoadBoard();
        var archive = LoadArchive();
        // With the default of 14, a done task last updated 15 days ago moves, and one updated 13
        // days ago stays.
        var cutoff = DateTime.UtcNow.AddDays(-olderThanDays);
        var toMove = active.Tasks
            .Where(t => t.Status == BoardStatuses.Done && t.UpdatedUtc < cutoff)
            .ToList();

        if (toMove.Count == 0)
            return 0;

        // Both paths are checked before any task is changed, so a block throws before any
        // in-memory edit.
        EnsureSaveAllowed(BoardPath);
        EnsureSaveAllowed(ArchivePath);
        foreach (var task in toMove)
        {
            task.Status = BoardStatuses.Archived;
            // The log entry uses local time, while the cutoff uses UTC.
            task.Log.Add($"{DateTime.Now:yyyy-MM-dd HH:mm} Ins Archiv verschoben (Curator)");
            archive.Tasks.Add(task);
        }

        // Tasks are removed by reference, since toMove holds the same instances. The archive is
        // written first, so a failed archive write leaves the tasks on the saved board.
        active.Tasks.RemoveAll(t => toMove.Contains(t));
        SaveArchive(archive);
        SaveBoard(active);
        return toMove.Count;
    }

    /// <summary>
    /// The base id when no task on the board holds it, else the first free of base-2, base-3 and
    /// so on, so two tasks with the same title on one day keep ids of their own.
    /// </summary>
    public static string FreeTaskId(BoardDocument board, string baseId)
    {
        var id = baseId;
        for (var n = 2; board.Tasks.Any(t => t.Id == id); n++)
            id = $"{baseId}-{n}";
        return id;
    }

    /// <summary>
    /// Builds a CRLF text that names the board file and inserts the task fields as they are.
    /// </summary>
    public static string BuildCursorPrompt(AgentTask task) =>
        $"\r\nLies {BoardPath} und arbeite diese Aufgabe ab.\r\n\r\n\r\n\r\n" +
        $"Task-ID: {task.Id}\r\n\r\n" +
        $"Projekt: {task.Project}\r\n\r\n" +
        $"Titel: {task.Title}\r\n\r\n" +
        $"Beschreibung: {task.Description}\r\n\r\n" +
        $"Fertig wenn: {task.DoneWhen}\r\n\r\n\r\n\r\n" +
        "Setze Status auf in_progress, dokumentiere im log, und erst auf done wenn doneWhen erfüllt ist.\r\n";

    private static void EnsureBoardExists()
    {
        if (File.Exists(BoardPath))
            return;

        Directory.CreateDirectory(BoardRoot);
        // CreateNew throws if the file appeared since the Exists check; the exception reaches the
        // caller.
        using var stream = new FileStream(BoardPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        var doc = CreateEmptyBoard();
        doc.UpdatedUtc = DateTime.UtcNow;
        JsonSerializer.Serialize(stream, doc, JsonOptions);
    }

    private static BoardDocument? ReadDocument(string path)
    {
        lock (StorageGate)
        {
        try
        {
            if (!File.Exists(path))
                return null;
            var json = File.ReadAllText(path);
            var doc = JsonSerializer.Deserialize<BoardDocument>(json, JsonOptions);
            // The literal JSON null deserializes to null; throwing sends it down the same blocking
            // path as malformed JSON.
            if (doc is null)
                throw new JsonException("Die Board-Datei enthält kein JSON-Dokument.");
            NormalizeAgentTasks(doc);
            // The block is lifted, but the generation stays, so documents read before the failure
            // still cannot be saved.
            ClearSaveBlock(path);
            RegisterLoadedDocument(path, doc);
            return doc;
        }
        catch (Exception ex)
        {
            // If the file vanished between check and read, no block is set and null is returned.
            if (File.Exists(path))
            {
                // In inspection mode no copy is made; the block is still set with an empty backup
                // path, so the error message points to the file pattern.
                var backup = InspectionMode.Enabled ? null : TryCreateUnreadableBackup(path);
                SetSaveBlock(path, backup);
            }
            LogBoardException(ex, "Board-JSON konnte nicht gelesen werden: " + path);
            return null;
        }
        }
    }

    /// <summary>Normalisiert Projektzuordnung in bestehenden Board-Tasks (z. B. extensionData projectId).</summary>
    internal static void NormalizeAgentTasks(BoardDocument doc)
    {
        foreach (var task in doc.Tasks)
        {
            if (!string.IsNullOrWhiteSpace(task.Project))
                continue;

            var fromExt = GetExtensionString(task.ExtensionData, "projectId");
            if (!string.IsNullOrWhiteSpace(fromExt))
            {
                // The id is compared case-insensitively and the catalog's spelling is used;
                // without a match, the raw value is kept.
                var match = doc.Projects.FirstOrDefault(p =>
                    string.Equals(p.Id, fromExt, StringComparison.OrdinalIgnoreCase));
                task.Project = match?.Id ?? fromExt!;
            }
        }
    }

    private static string? GetExtensionString(Dictionary<string, JsonElement>? extensionData, string key)
    {
        if (extensionData is null || !extensionData.TryGetValue(key, out var el))
            return null;
        // Numbers keep their raw text, so 42 becomes "42"; objects, arrays and null come back as
        // raw JSON.
        return el.ValueKind switch
        {
            JsonValueKind.String => el.GetString(),
            JsonValueKind.Number => el.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => el.GetRawText()
        };
    }

    private static void SetSaveBlock(string path, string? backupPath)
    {
        var fullPath = Path.GetFullPath(path);
        SaveBlockedByPath[fullPath] = backupPath ?? "";
        // The first failure sets 1, and each further failure adds one.
        ReadGenerationByPath.AddOrUpdate(fullPath, 1, (_, generation) => generation + 1);
    }

    private static void RegisterLoadedDocument(string path, BoardDocument doc)
    {
        var fullPath = Path.GetFullPath(path);
        var document = new LoadedDocument(fullPath, ReadGenerationByPath.GetOrAdd(fullPath, 0))
        {
            Snapshot = SerializeBoard(doc)
        };
        // Add throws for an instance already registered; each read deserializes a new instance,
        // and LoadArchive registers a newly created one.
        LoadedDocuments.Add(doc, document);
    }

    private static void EnsureDocumentLoaded(string path, BoardDocument doc)
    {
        var fullPath = Path.GetFullPath(path);
        // All three must hold: registered, same path, unchanged generation. Example: a document
        // read at generation 0, then a failed read (generation 1), then a good read that lifts the
        // block; saving the first document still throws with RequiresReload.
        if (LoadedDocuments.TryGetValue(doc, out var loadedDocument)
            && string.Equals(loadedDocument.Path, fullPath, StringComparison.OrdinalIgnoreCase)
            && loadedDocument.Generation == ReadGenerationByPath.GetOrAdd(fullPath, 0))
        {
            return;
        }

        throw new StorageBlockedException(
            $"Speichern blockiert: „{fullPath}“ wurde noch nicht erfolgreich als Arbeitsgrundlage geladen oder muss nach einem Lesefehler neu geladen werden.",
            requiresReload: true);
    }

    private static void ClearSaveBlock(string path)
    {
        SaveBlockedByPath.TryRemove(Path.GetFullPath(path), out _);
    }

    private static void EnsureSaveAllowed(string path)
    {
        var fullPath = Path.GetFullPath(path);
        if (!SaveBlockedByPath.ContainsKey(fullPath))
            return;

        // The hint names the recorded backup, or the file pattern when none was recorded.
        var backupHint = SaveBlockedByPath.TryGetValue(fullPath, out var backup) && !string.IsNullOrWhiteSpace(backup)
            ? $" Sicherungskopie: {backup}."
            : " Prüfen Sie Dateien mit dem Muster *.unlesbar-*.bak im gleichen Ordner.";
        throw new StorageBlockedException(
            $"Speichern blockiert: „{fullPath}“ konnte zuletzt nicht gelesen werden und darf nicht überschrieben werden.{backupHint}");
    }

    private static string? TryCreateUnreadableBackup(string path)
    {
        try
        {
            var directory = Path.GetDirectoryName(path);
            if (string.IsNullOrEmpty(directory))
                return null;

            var fileName = Path.GetFileName(path);
            var sourceLength = new FileInfo(path).Length;
            var existingBackups = Directory.Exists(directory)
                ? Directory.GetFiles(directory, fileName + ".unlesbar-*.bak")
                : [];
            // A backup with the same byte length is taken as a copy of the current file, so
            // repeated failed reads of one file do not pile up copies. Only length is compared.
            if (existingBackups.Any(candidate => new FileInfo(candidate).Length == sourceLength))
            {
                return existingBackups.FirstOrDefault(candidate => new FileInfo(candidate).Length == sourceLength);
            }

            // The timestamp is to the second; with overwrite false, a clash in the same second
            // throws, which is logged and gives null.
            var backupPath = Path.Combine(directory, fileName + ".unlesbar-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".bak");
            File.Copy(path, backupPath, overwrite: false);
            return backupPath;
        }
        catch (Exception ex)
        {
            LogBoardException(ex, "Sicherungskopie der unlesbaren Board-Datei fehlgeschlagen: " + path);
            return null;
        }
    }

    private static void LogBoardException(Exception ex, string message)
    {
        AppDiagnostics.LogException("BoardStore", ex, message);
    }

    /// <summary>
    /// The default projects come from ProjectCatalog; the archive gets no project list.
    /// </summary>
    private static BoardDocument CreateEmptyBoard() => new()
    {
        Comment = "Zentrales Aufgaben-Board fuer Cursor und LorbeRo Agent Board.",
        Tasks = [],
        Projects = ProjectCatalog.CreateDefaults()
    };

    private static BoardDocument CreateEmptyArchive() => new()
    {
        Comment = "Archivierte erledigte Tasks.",
        Tasks = []
    };
}
