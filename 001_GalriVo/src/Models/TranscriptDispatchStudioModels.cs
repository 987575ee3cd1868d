/*
 * Options for turning a transcript into a task, either for an existing task named by id or for a
 * new one with title, project, priority and done condition.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalriVo.Models;

/// <summary>Ziel für Transskript→Task.</summary>
public enum TranscriptDispatchTarget
{
    ExistingTask,
    NewTask
}

public sealed class TranscriptDispatchOptions
{
    public TranscriptDispatchTarget Target { get; init; }
    public string NewTitle { get; init; } = "";
    public string NewProject { get; init; } = "Transskript";
    public int NewPriority { get; init; } = 3;
    public string NewDoneWhen { get; init; } = "";
    public string? ExistingTaskId { get; init; }
    public string Instruction { get; init; } = "";
    /// <summary>
    /// Starts true.
    /// </summary>
    public bool DispatchNow { get; init; } = true;
}
