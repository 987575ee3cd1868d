using GalriVo.Models;

namespace GalriVo.Services;

/// <summary>The way of a task from entry to done, each step set from the task's status and its worker.</summary>
public static class TaskDiagramService
{
    public static IReadOnlyList<TaskDiagramStep> Build(AgentTask? task)
    {
        if (task is null)
            return [];

        // Only the first worker whose TaskId matches, ignoring case, is used.
        var worker = DispatchWorkersService.Load().Workers
            .FirstOrDefault(w => string.Equals(w.TaskId, task.Id, StringComparison.OrdinalIgnoreCase));
        var done = task.Status is BoardStatuses.Done or BoardStatuses.Archived;
        var inbox = task.Status == BoardStatuses.Inbox;
        // Arm order matters. A worker status wins over the task status, and "cancelled" comes
        // after the done and in-progress guards, so a cancelled run on a done task shows "done".
        var (runStatus, runSubtitle) = worker?.Status switch
        {
            "dispatched" or "running" => ("running", $"Cursor Agent arbeitet seit {worker.DispatchedUtc.ToLocalTime():HH:mm}"),
            "failed" => ("blocked", worker.Result ?? "Lauf fehlgeschlagen"),
            "completed" => ("done", "Cursor Agent fertig"),
            _ when done => ("done", "Erledigt"),
            _ when task.Status == BoardStatuses.InProgress => ("running", "In Arbeit"),
            "cancelled" => ("open", "Abgebrochen — erneut senden"),
            _ => ("open", "Noch nicht gesendet")
        };
        var hasResult = TaskResultHelper.GetResponseText(task) is not null;
        var required = task.AcceptanceCriteria.Where(c => c.Required).ToList();
        var criteria = $"{required.Count(c => c.Completed)}/{required.Count} Pflichtkriterien erfüllt";

        return
        [
            new("Aufgabe erfasst", task.Title, "done", HasNext: true),
            new("Bereit", inbox ? "Beschreiben und auf Bereit setzen" : BoardStatuses.DisplayName(task.Status), inbox ? "user" : "done", HasNext: true),
            new("Agent arbeitet", runSubtitle, runStatus, HasNext: true),
            new("Ergebnis prüfen", hasResult ? criteria : "Noch keine Antwort im Board",
                done ? "done" : hasResult && runStatus != "running" ? "user" : "open", HasNext: true),
            new("Erledigt", done ? BoardStatuses.DisplayName(task.Status) : "", done ? "done" : "open")
        ];
    }
}
