using GalriVo.Models;

namespace GalriVo.Services;

/// <summary>
/// The fixed project catalogue (<see cref="BoardProjects.All"/>) on the board. It never saves:
/// BoardStore.LoadBoard re-snapshots after the merge, so catalogue projects alone cause no write.
/// </summary>
public static class ProjectCatalog
{
    public static void EnsureProjects(BoardDocument doc)
    {
        // A board.json with "projects": null deserialises to null despite the initializer.
        doc.Projects ??= CreateDefaults();
    }

    public static void MergeMissingProjects(BoardDocument doc)
    {
        foreach (var project in CreateDefaults())
        {
            if (!doc.Projects.Any(p => string.Equals(p.Id, project.Id, StringComparison.OrdinalIgnoreCase)))
                doc.Projects.Add(project);
        }
    }

    public static List<ProjectOverview> CreateDefaults() =>
        BoardProjects.All.Select(id => new ProjectOverview
        {
            Id = id,
            Name = id,
            Status = "Aktiv"
        }).ToList();
}
