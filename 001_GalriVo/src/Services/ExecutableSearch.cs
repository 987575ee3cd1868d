namespace GalriVo.Services;

/// <summary>Finds an outside program in the PATH folders, the way the shell does.</summary>
internal static class ExecutableSearch
{
    /// <summary>The first PATH folder holding one of the names (tried in order), or null.</summary>
    public static string? FindOnPath(params string[] names)
    {
        foreach (var folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (var name in names)
            {
                var candidate = Path.Combine(folder.Trim().Trim('"'), name);
                if (File.Exists(candidate))
                    return candidate;
            }
        }
        return null;
    }
}
