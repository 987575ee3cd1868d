/*
 * Read-only card over a board task whose properties read through to the task; Summary combines
 * them, e.g. priority 2 and project "Web" give "Prio 2 · Web".
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalriVo.Models;

namespace GalriVo.ViewModels;

public class TaskCardViewModel : ObservableObject
{
    public TaskCardViewModel(AgentTask task)
    {
        Task = task;
    }

    public AgentTask Task { get; }

    public string Id => Task.Id;
    public string Title => Task.Title;
    public string Project => Task.Project;
    public int Priority => Task.Priority;
    public string Summary => $"Prio {Task.Priority} · {Task.Project}";
    public string CardKind => "Board-Aufgabe";
}
