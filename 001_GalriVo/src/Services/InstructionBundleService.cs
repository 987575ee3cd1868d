using System.Text.Json;
using System.Text.Json.Serialization;
using GalriVo.Models;

namespace GalriVo.Services;

/// <summary>Export/Import der Cursor-Anweisungen als JSON-Bundle.</summary>
public static class InstructionBundleService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() }
    };

    public sealed class ImportResult
    {
        /// <summary>
        /// Skipped entries are not counted as imported.
        /// </summary>
        public int Imported => Created + Overwritten;
        public int Created { get; set; }
        public int Overwritten { get; set; }
        public int Skipped { get; set; }
        public List<string> Errors { get; } = new();
    }

    public static void Export(string path, IEnumerable<CursorInstruction> items)
    {
        var bundle = new InstructionBundle
        {
            ExportedUtc = DateTime.UtcNow,
            Entries = items.Select(i => new InstructionBundleEntry
            {
                Name = i.Name,
                Scope = i.Scope,
                Kind = i.Kind,
                ProjectId = i.ProjectId,
                RelativePath = i.RelativePath,
                Content = i.Content
            }).ToList()
        };
        // Enums are written by name and properties in camelCase, and Load reads them back with the
        // same options.
        File.WriteAllText(path, JsonSerializer.Serialize(bundle, JsonOptions));
    }

    public static InstructionBundle Load(string path) =>
        JsonSerializer.Deserialize<InstructionBundle>(File.ReadAllText(path), JsonOptions)
        ?? throw new InvalidDataException("Die Datei enthält kein Anweisungs-Bundle.");

    /// <summary>
    /// General entries go back under the user folder, project entries under the folder that the
    /// board gives their project; an existing file is kept unless overwriteExisting.
    /// </summary>
    public static ImportResult Import(InstructionBundle bundle, bool overwriteExisting)
    {
        var result = new ImportResult();
        // Without a board there are no projects, so every project entry ends up in Errors.
        var projects = BoardStore.LoadBoardReadOnly()?.Projects ?? [];
        foreach (var entry in bundle.Entries)
        {
            // The project id is matched ignoring case.
            var root = entry.Scope == InstructionScope.General
                ? InstructionCatalogService.UserFolder
                : projects.FirstOrDefault(p => string.Equals(p.Id, entry.ProjectId, StringComparison.OrdinalIgnoreCase))?.FolderPath;
            if (string.IsNullOrWhiteSpace(root))
            {
                result.Errors.Add($"{entry.RelativePath}: Projekt „{entry.ProjectId}“ hat auf diesem Board keinen Ordner.");
                continue;
            }

            var target = Path.Combine(root, entry.RelativePath);
            try
            {
                // Checked before writing so the result can tell an overwrite from a new file.
                var exists = File.Exists(target);
                if (exists && !overwriteExisting)
                {
                    result.Skipped++;
                    continue;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.WriteAllText(target, entry.Content);
                if (exists)
                    result.Overwritten++;
                else
                    result.Created++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                result.Errors.Add($"{target}: {ex.Message}");
            }
        }

        return result;
    }
}
