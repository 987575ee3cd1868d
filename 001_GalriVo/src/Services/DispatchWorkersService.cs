/*
 * Stores one record per dispatched task in a JSON file under the board root, with its status,
 * result and completion time. A record counts as active while its status is "dispatched" or
 * "running", and IsActive is the single place that rule is checked. Each query and update reloads
 * the whole file, and each update writes it back. Register replaces any earlier record of the same
 * task, the status methods find records by task ID, and none of the lookups cache anything.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalriVo.Models;

namespace GalriVo.Services;

public static class DispatchWorkersService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static string WorkersPath => Path.Combine(BoardStore.BoardRoot, "dispatch-workers.json");

    /// <summary>
    /// A file that cannot be read or parsed reads as empty, unless the caller adds to it and saves
    /// (forSave): then it is refused, so the save cannot write the other records away.
    /// </summary>
    public static DispatchWorkersDocument Load(bool forSave = false)
    {
        try
        {
            if (!File.Exists(WorkersPath))
                return new DispatchWorkersDocument();
            return JsonSerializer.Deserialize<DispatchWorkersDocument>(File.ReadAllText(WorkersPath), JsonOptions) ?? new DispatchWorkersDocument();
        }
        catch (Exception) when (forSave)
        {
            throw new BoardStore.StorageBlockedException(
                $"Speichern blockiert: „{WorkersPath}“ konnte nicht gelesen werden und darf nicht überschrieben werden.");
        }
        catch
        {
            return new DispatchWorkersDocument();
        }
    }

    public static void Save(DispatchWorkersDocument document)
    {
        Directory.CreateDirectory(BoardStore.BoardRoot);
        File.WriteAllText(WorkersPath, JsonSerializer.Serialize(document, JsonOptions));
    }

    /// <summary>
    /// Every call reads and parses the file, so ActiveCount, HasActiveWorkers and IsTaskActive each
    /// do a full load.
    /// </summary>
    public static IReadOnlyList<DispatchWorkerEntry> GetActiveWorkers() =>
        Load().Workers.Where(IsActive).ToList();

    public static int ActiveCount => GetActiveWorkers().Count;

    public static bool HasActiveWorkers => ActiveCount > 0;

    public static bool IsTaskActive(string taskId) =>
        GetActiveWorkers().Any(w => string.Equals(w.TaskId, taskId, StringComparison.OrdinalIgnoreCase));

    public static void Register(DispatchWorkerEntry entry)
    {
        var doc = Load(forSave: true);
        // Earlier records of the same task are removed whatever their status, so after registering
        // there is one record per task ID, compared case-insensitively.
        doc.Workers.RemoveAll(w => string.Equals(w.TaskId, entry.TaskId, StringComparison.OrdinalIgnoreCase));
        doc.Workers.Add(entry);
        Save(doc);
        AppDiagnostics.Log("DISPATCH-WORKER", $"Registriert: {entry.TaskId}");
    }

    /// <summary>
    /// Sets "running" on the first matching record whatever its current status; an unknown task ID
    /// is ignored without saving.
    /// </summary>
    public static void MarkRunning(string taskId)
    {
        var doc = Load();
        var worker = doc.Workers.FirstOrDefault(w => string.Equals(w.TaskId, taskId, StringComparison.OrdinalIgnoreCase));
        if (worker is null)
            return;
        worker.Status = "running";
        Save(doc);
    }

    /// <summary>
    /// Acts on the first matching record whatever its status; success picks "completed" or
    /// "failed", and the timestamp is set in UTC.
    /// </summary>
    public static void Complete(string taskId, string? result, bool success)
    {
        var doc = Load();
        var worker = doc.Workers.FirstOrDefault(w => string.Equals(w.TaskId, taskId, StringComparison.OrdinalIgnoreCase));
        if (worker is null)
            return;
        worker.Status = success ? "completed" : "failed";
        worker.Result = result;
        worker.CompletedUtc = DateTime.UtcNow;
        Save(doc);
        AppDiagnostics.Log("DISPATCH-WORKER", $"Abgeschlossen ({worker.Status}): {taskId}");
    }

    public static bool Cancel(string taskId)
    {
        var doc = Load();
        var worker = doc.Workers.FirstOrDefault(
            w => string.Equals(w.TaskId, taskId, StringComparison.OrdinalIgnoreCase) && IsActive(w));
        if (worker is null)
            return false;
        worker.Status = "cancelled";
        worker.Result = "Abgebrochen durch Benutzer";
        worker.CompletedUtc = DateTime.UtcNow;
        Save(doc);
        AppDiagnostics.Log("DISPATCH-WORKER", $"Abgebrochen: {taskId}");
        return true;
    }

    public static int CancelAllActive()
    {
        var doc = Load();
        var count = 0;
        foreach (var worker in doc.Workers.Where(IsActive))
        {
            worker.Status = "cancelled";
            worker.Result = "Abgebrochen durch Benutzer";
            worker.CompletedUtc = DateTime.UtcNow;
            count++;
        }

        // The file is written only when at least one record changed; the return value is the
        // number cancelled.
        if (count > 0)
            Save(doc);
        return count;
    }

    private static bool IsActive(DispatchWorkerEntry worker) =>
        worker.Status is "dispatched" or "running";
}
