/*
 * Keeps one plain-text prompt draft per task as a UTF-8 file in a folder under the board root.
 * Save writes or clears the draft, Load returns it or null, and Delete removes it. Every file
 * error is swallowed, so callers never see an exception from these methods.
 */
using System.IO;
using System.Text;
using GalriVo.Models;

namespace GalriVo.Services;

/// <summary>Prompt-Entwurf vor Kompilierung (Persistenz).</summary>
public static class PromptCompilerDraftStore
{
    private static string DraftDirectory => Path.Combine(BoardStore.BoardRoot, "prompt-drafts");

    private static string DraftPath(string? taskId)
    {
        // A blank or null task id shares the single file _entwurf.txt; otherwise each invalid
        // file-name character becomes an underscore, so "a/b" maps to a_b.txt.
        var safe = string.IsNullOrWhiteSpace(taskId)
            ? "_entwurf"
            : SanitizeFileName(taskId.Trim());
        return Path.Combine(DraftDirectory, safe + ".txt");
    }

    public static void Save(string? taskId, string? text)
    {
        try
        {
            Directory.CreateDirectory(DraftDirectory);
            var path = DraftPath(taskId);
            // Saving blank text deletes the draft instead of writing an empty file, so a later
            // Load returns null.
            if (string.IsNullOrWhiteSpace(text))
            {
                if (File.Exists(path))
                    File.Delete(path);
                return;
            }

            File.WriteAllText(path, text, Encoding.UTF8);
        }
        catch { }
    }

    public static string? Load(string? taskId)
    {
        try
        {
            var path = DraftPath(taskId);
            return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null;
        }
        catch
        {
            return null;
        }
    }

    public static void Delete(string? taskId)
    {
        try
        {
            var path = DraftPath(taskId);
            if (File.Exists(path))
                File.Delete(path);
        }
        catch { }
    }

    private static string SanitizeFileName(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return name;
    }
}
