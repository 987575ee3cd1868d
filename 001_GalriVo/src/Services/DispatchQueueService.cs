/*
 * Keeps an ordered list of task IDs, each with optional extra prompt context, in a JSON file under
 * the board root, and starts the tasks one at a time. Every operation loads the whole file,
 * changes the list and writes it back. Enqueue checks the list and the worker records kept by
 * DispatchWorkersService before it appends. TryDispatchNext takes entries from the front and drops
 * any whose task is missing, done, archived or already running. It hands the first remaining one
 * to AgentDispatchService.DispatchTask, extending the prompt with the stored context when there is
 * any.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalriVo.Models;

namespace GalriVo.Services;

public static class DispatchQueueService
{
    /// <summary>
    /// Nulls are left out when writing, so an entry without compiled context is stored without that
    /// property.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Recomputed from BoardStore.BoardRoot on every access.
    /// </summary>
    public static string QueuePath => Path.Combine(BoardStore.BoardRoot, "dispatch-queue.json");

    /// <summary>
    /// Returns an empty queue when the file is missing, holds JSON null, or fails to read or parse;
    /// a file that fails is not reported. Only a caller that adds to the queue and saves it
    /// (forSave) is refused instead, so the save cannot write the queued entries away.
    /// </summary>
    public static DispatchQueueDocument Load(bool forSave = false)
    {
        try
        {
            // A missing file is not an error even with forSave: this check returns an empty queue
            // before any read is tried.
            if (!File.Exists(QueuePath))
                return new DispatchQueueDocument();
            return JsonSerializer.Deserialize<DispatchQueueDocument>(File.ReadAllText(QueuePath), JsonOptions) ?? new DispatchQueueDocument();
        }
        catch (Exception) when (forSave)
        {
            throw new BoardStore.StorageBlockedException(
                $"Speichern blockiert: „{QueuePath}“ konnte nicht gelesen werden und darf nicht überschrieben werden.");
        }
        catch
        {
            return new DispatchQueueDocument();
        }
    }

    public static void Save(DispatchQueueDocument document)
    {
        Directory.CreateDirectory(BoardStore.BoardRoot);
        File.WriteAllText(QueuePath, JsonSerializer.Serialize(document, JsonOptions));
    }

    /// <summary>
    /// Returns false with a message for a blank ID, an ID already queued (compared
    /// case-insensitively) or a task a worker is running; otherwise the entry is appended and the
    /// message reports its 1-based position.
    /// </summary>
    public static bool Enqueue(string taskId, string? compiledContext, out string message)
    {
        if (string.IsNullOrWhiteSpace(taskId))
        {
            message = "Keine Task-ID.";
            return false;
        }

        // forSave makes an unreadable queue file throw StorageBlockedException out of Enqueue,
        // instead of being replaced by a queue holding only this entry.
        var doc = Load(forSave: true);
        if (doc.Items.Any(i => string.Equals(i.TaskId, taskId, StringComparison.OrdinalIgnoreCase)))
        {
            message = $"Task '{taskId}' steht bereits in der Warteschlange.";
            return false;
        }

        AgentDispatchService.LoadDispatch();
        if (DispatchWorkersService.IsTaskActive(taskId))
        {
            message = "Diese Aufgabe läuft bereits in einem Worker.";
            return false;
        }

        doc.Items.Add(new DispatchQueueEntry
        {
            TaskId = taskId,
            EnqueuedUtc = DateTime.UtcNow,
            CompiledContext = string.IsNullOrWhiteSpace(compiledContext) ? null : compiledContext.Trim()
        });
        Save(doc);

        // Entries are appended, so the count after Add is the new entry's position: with two
        // entries already queued the message says Position 3.
        message = $"In Warteschlange (Position {doc.Items.Count}): {taskId}";
        AppDiagnostics.Log("DISPATCH-QUEUE", message);
        return true;
    }

    public static bool Remove(string taskId)
    {
        var doc = Load();
        // Removes every matching entry, not just the first; an unknown ID leaves the file
        // unwritten and unlogged.
        var removed = doc.Items.RemoveAll(i => string.Equals(i.TaskId, taskId, StringComparison.OrdinalIgnoreCase));
        if (removed == 0)
            return false;
        Save(doc);
        AppDiagnostics.Log("DISPATCH-QUEUE", $"Entfernt: {taskId}");
        return true;
    }

    public static bool Move(string taskId, int delta)
    {
        var doc = Load();
        var index = doc.Items.FindIndex(i => string.Equals(i.TaskId, taskId, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
            return false;
        // delta is not limited to ±1: in [A,B,C], Move(A, 2) swaps A and C and leaves B in place,
        // while Move(A, -1) gives -1 and returns false without saving.
        var newIndex = index + delta;
        if (newIndex < 0 || newIndex >= doc.Items.Count)
            return false;

        (doc.Items[index], doc.Items[newIndex]) = (doc.Items[newIndex], doc.Items[index]);
        Save(doc);
        return true;
    }

    public static bool Promote(string taskId)
    {
        var doc = Load();
        var index = doc.Items.FindIndex(i => string.Equals(i.TaskId, taskId, StringComparison.OrdinalIgnoreCase));
        // An absent task (-1) returns false and one already first (0) returns true, neither
        // saving; otherwise, for example, Promote(C) on [A,B,C] gives [C,A,B].
        if (index <= 0)
            return index == 0;
        var item = doc.Items[index];
        doc.Items.RemoveAt(index);
        doc.Items.Insert(0, item);
        Save(doc);
        return true;
    }

    public static bool TryDispatchNext(BoardDocument board, out string message) =>
        TryDispatchNext(board, out message, requireIdle: false);

    public static bool TryDispatchNext(BoardDocument board, out string message, bool requireIdle)
    {
        // Runs before the queue is read, so anything it throws leaves the queue file unchanged.
        BoardStore.EnsureBoardWritable(board);
        message = "";
        if (requireIdle && DispatchWorkersService.HasActiveWorkers)
        {
            message = "Aktiver Dispatch läuft noch.";
            return false;
        }

        var doc = Load();
        while (doc.Items.Count > 0)
        {
            var entry = doc.Items[0];
            // The head entry is removed and saved before its task is checked, so skipped entries
            // are gone for good, and an entry whose dispatch fails is dropped as well.
            doc.Items.RemoveAt(0);
            Save(doc);

            // Exact, case-sensitive match on the task ID, unlike the case-insensitive lookups in
            // the other methods here.
            var task = board.Tasks.FirstOrDefault(t => t.Id == entry.TaskId);
            if (task is null)
            {
                AppDiagnostics.Log("DISPATCH-QUEUE", $"Übersprungen (Task fehlt): {entry.TaskId}");
                continue;
            }

            if (task.Status is BoardStatuses.Done or BoardStatuses.Archived)
            {
                AppDiagnostics.Log("DISPATCH-QUEUE", $"Übersprungen (erledigt): {entry.TaskId}");
                continue;
            }

            if (DispatchWorkersService.IsTaskActive(task.Id))
            {
                AppDiagnostics.Log("DISPATCH-QUEUE", $"Übersprungen (läuft bereits): {entry.TaskId}");
                continue;
            }

            string? compiled = null;
            if (!string.IsNullOrWhiteSpace(entry.CompiledContext))
            {
                var basePrompt = AgentDispatchService.BuildPrompt(task);
                // The final prompt is the task's normal prompt, then this heading, then the
                // trimmed stored context.
                compiled = basePrompt + "\n\n## Kompilierter Kontext (Chat/RAG)\n\n" + entry.CompiledContext.Trim();
            }

            // The first entry that gets this far ends the call whether it starts or not; on
            // failure message holds DispatchTask's text and the later entries stay queued.
            if (AgentDispatchService.DispatchTask(board, task, out message, compiled))
            {
                AppDiagnostics.Log("DISPATCH-QUEUE", $"Nächster gestartet: {entry.TaskId}");
                return true;
            }

            return false;
        }

        // Reached when the queue was empty or every entry was skipped; skipped entries have
        // already been written out of the file.
        message = "Warteschlange leer.";
        return false;
    }
}
