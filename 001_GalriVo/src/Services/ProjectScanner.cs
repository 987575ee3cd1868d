using GalriVo.Models;

namespace GalriVo.Services;

/// <summary>Finds the newest file in each project's folder (the Projekte page's "Zuletzt").</summary>
public static class ProjectScanner
{
    /// <summary>Build output and version-control folders say nothing about when a project was worked on.</summary>
    private static readonly HashSet<string> SkippedFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "bin", "obj", ".git", ".svn", ".hg", ".vs", "node_modules"
    };

    public static IReadOnlyList<ProjectLastEditedResult> ScanLastEdited(IReadOnlyList<ProjectOverview> projects) =>
        projects.Select(Scan).ToList();

    /// <summary>Sets LastEditedUtc/LastEditedFile in place; a project without a date keeps its values.</summary>
    public static void RefreshLastEdited(List<ProjectOverview> projects)
    {
        foreach (var project in projects)
        {
            var result = Scan(project);
            if (!result.LastEditedUtc.HasValue)
                continue;
            project.LastEditedUtc = result.LastEditedUtc;
            project.LastEditedFile = result.LastEditedFile;
        }
    }

    private static ProjectLastEditedResult Scan(ProjectOverview project)
    {
        if (string.IsNullOrWhiteSpace(project.FolderPath) || !Directory.Exists(project.FolderPath))
            return new ProjectLastEditedResult(project.Id, null, null);

        FileInfo? newest = null;
        var pending = new Stack<DirectoryInfo>();
        pending.Push(new DirectoryInfo(project.FolderPath));
        while (pending.Count > 0)
        {
            var dir = pending.Pop();
            try
            {
                foreach (var file in dir.EnumerateFiles())
                {
                    if (newest is null || file.LastWriteTimeUtc > newest.LastWriteTimeUtc)
                        newest = file;
                }
                foreach (var sub in dir.EnumerateDirectories())
                {
                    if (!SkippedFolders.Contains(sub.Name))
                        pending.Push(sub);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A folder that cannot be read is passed over; the rest of the project still counts.
            }
        }

        return newest is null
            ? new ProjectLastEditedResult(project.Id, null, null)
            : new ProjectLastEditedResult(project.Id, newest.LastWriteTimeUtc,
                Path.GetRelativePath(project.FolderPath, newest.FullName));
    }
}
