/*
 * Read-only display wrapper around a project summary whose properties read through to the model on
 * each access without raising change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalriVo.Models;

namespace GalriVo.ViewModels;

public class ProjectCardViewModel : ObservableObject
{
    public ProjectCardViewModel(ProjectOverview project)
    {
        Project = project;
    }

    public ProjectOverview Project { get; }

    public string Id => Project.Id;
    public string Name => Project.Name;
    public string Status => Project.Status;
    public string ShortDescription => Project.ShortDescription;

    public string HeaderLine
    {
        get
        {
            // The percent part is left out when unknown: status "Aktiv" with 40 gives "Aktiv · 40
            // %", without a value just "Aktiv".
            var pct = Project.CompletionPercent.HasValue ? $" · {Project.CompletionPercent} %" : "";
            return $"{Project.Status}{pct}";
        }
    }

    public string LastEditedLine
    {
        get
        {
            if (Project.LastEditedUtc is null)
            {
                return "Zuletzt: unbekannt";
            }

            // Shown in local time; the file suffix is added only when a file name is present.
            var local = Project.LastEditedUtc.Value.ToLocalTime();
            var file = string.IsNullOrWhiteSpace(Project.LastEditedFile) ? "" : $" · {Project.LastEditedFile}";
            return $"Zuletzt: {local:dd.MM.yyyy HH:mm}{file}";
        }
    }
}
