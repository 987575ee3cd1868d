using GalriVo.Models;

namespace GalriVo.Services;

/// <summary>
/// Cursor-Anweisungen des Nutzers (~/.cursor) und jedes Board-Projekts mit Ordner
/// (&lt;Projektordner&gt;/.cursor): Rules (*.mdc), User-Rules-Referenz und hooks.json.
/// </summary>
public static class InstructionCatalogService
{
    /// <summary>Textkopie der User Rules aus den Cursor-Einstellungen (nur Referenz).</summary>
    public const string UserRulesFileName = "user-rules.md";

    public static string UserFolder => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    public static List<CursorInstruction> ScanAll()
    {
        var all = new List<CursorInstruction>();
        ScanFolder(UserFolder, null, all);
        foreach (var project in BoardStore.LoadBoardReadOnly()?.Projects ?? [])
        {
            // Projects whose folder is unset or gone are skipped without an error.
            if (!string.IsNullOrWhiteSpace(project.FolderPath) && Directory.Exists(project.FolderPath))
                ScanFolder(project.FolderPath, project, all);
        }

        return all;
    }

    /// <summary>
    /// Never throws. Any failure comes back as false with its message in error.
    /// </summary>
    public static bool Save(CursorInstruction instruction, string content, out string error)
    {
        error = "";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(instruction.FilePath)!);
            File.WriteAllText(instruction.FilePath, content);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    private static void ScanFolder(string root, ProjectOverview? project, List<CursorInstruction> all)
    {
        var cursorFolder = Path.Combine(root, ".cursor");
        var rulesFolder = Path.Combine(cursorFolder, "rules");
        if (Directory.Exists(rulesFolder))
        {
            // Sorted ignoring case so the list order stays the same between scans.
            foreach (var file in Directory.GetFiles(rulesFolder, "*.mdc", SearchOption.AllDirectories)
                         .Order(StringComparer.OrdinalIgnoreCase))
                all.Add(Read(file, root, project, InstructionKind.CursorRule));
        }

        var userRules = Path.Combine(cursorFolder, UserRulesFileName);
        // The user-rules copy belongs only to the user folder and is ignored inside projects.
        if (project is null && File.Exists(userRules))
            all.Add(Read(userRules, root, null, InstructionKind.UserRulesDocument));

        var hooks = Path.Combine(cursorFolder, "hooks.json");
        if (File.Exists(hooks))
            all.Add(Read(hooks, root, project, InstructionKind.HookConfig));
    }

    private static CursorInstruction Read(string file, string root, ProjectOverview? project, InstructionKind kind)
    {
        // Relative to the scanned root, e.g. ".cursor/rules/x.mdc". Import combines it with the
        // same kind of root to write the file back.
        var relative = Path.GetRelativePath(root, file);
        var instruction = new CursorInstruction
        {
            // Built from where the file lies, so a rescan gives the same id.
            Id = (project is null ? "user:" : "projekt:" + project.Id + ":") + relative.Replace('\\', '/'),
            Name = kind == InstructionKind.CursorRule ? Path.GetFileNameWithoutExtension(file) : Path.GetFileName(file),
            FilePath = file,
            RelativePath = relative,
            Content = File.ReadAllText(file),
            Scope = project is null ? InstructionScope.General : InstructionScope.Project,
            ProjectId = project?.Id,
            ProjectFolderName = project is null ? null : Path.GetFileName(Path.TrimEndingDirectorySeparator(project.FolderPath!)),
            Kind = kind,
            LastModifiedUtc = File.GetLastWriteTimeUtc(file)
        };
        if (kind == InstructionKind.CursorRule)
            ReadFrontMatter(instruction);
        return instruction;
    }

    /// <summary>
    /// The block between the first two "---" lines of a rule, e.g. "description: …",
    /// "globs: *.cs" and "alwaysApply: true".
    /// </summary>
    private static void ReadFrontMatter(CursorInstruction instruction)
    {
        var lines = instruction.Content.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        // Front matter is read only when the very first line is "---".
        if (lines.Count == 0 || lines[0].Trim() != "---")
            return;
        // If no closing "---" follows, every remaining line is read as front matter.
        foreach (var line in lines.Skip(1).TakeWhile(l => l.Trim() != "---"))
        {
            var colon = line.IndexOf(':');
            // Lines without a key before the colon are skipped.
            if (colon <= 0)
                continue;
            // Only the first colon splits, so colons in the value stay, e.g. description: "a: b"
            // gives a: b.
            var value = line[(colon + 1)..].Trim().Trim('"', '\'');
            switch (line[..colon].Trim())
            {
                case "description":
                    instruction.Description = value;
                    break;
                case "globs":
                    instruction.Globs = value.Length == 0 ? null : value;
                    break;
                case "alwaysApply":
                    // Any value other than "true" in any case counts as false.
                    instruction.AlwaysApply = value.Equals("true", StringComparison.OrdinalIgnoreCase);
                    break;
            }
        }
    }
}
