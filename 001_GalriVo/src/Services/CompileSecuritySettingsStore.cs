/*
 * Reads and writes the security level in a JSON config under the user profile, reducing German and
 * English spellings to light, medium or maximum.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalriVo.Services;

/// <summary>Sicherheitsstufe in der Konfiguration des global-knowledge-Skripts.</summary>
public static class CompileSecuritySettingsStore
{
    private static string ConfigPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cursor", "global-knowledge",
            "scripts", "lorbero-rag", "lorbero-rag-config.json");

    public static string LoadLevel()
    {
        try
        {
            if (!File.Exists(ConfigPath))
                return "medium";
            var root = JsonNode.Parse(File.ReadAllText(ConfigPath));
            // A missing file, missing keys, invalid JSON or an unknown value all give medium; the
            // single letter l also reads as light.
            var level = root?["security"]?["level"]?.GetValue<string?>()?.Trim().ToLowerInvariant();
            return level switch
            {
                "light" or "leicht" or "l" => "light",
                "maximum" or "maximal" or "max" => "maximum",
                _ => "medium"
            };
        }
        catch
        {
            return "medium";
        }
    }

    public static void SaveLevel(string levelId)
    {
        // Here only light or leicht give light; anything else, including l, becomes medium.
        var normalized = levelId.Trim().ToLowerInvariant() switch
        {
            "light" or "leicht" => "light",
            "maximum" or "maximal" or "max" => "maximum",
            _ => "medium"
        };

        // Other keys in the file are kept, and a root or security value that is not an object is
        // replaced. Invalid JSON is not caught and throws to the caller.
        JsonObject root;
        if (File.Exists(ConfigPath))
            root = JsonNode.Parse(File.ReadAllText(ConfigPath)) as JsonObject ?? new JsonObject();
        else
            root = new JsonObject();

        if (root["security"] is not JsonObject security)
        {
            security = new JsonObject();
            root["security"] = security;
        }

        security["level"] = normalized;

        var dir = Path.GetDirectoryName(ConfigPath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        File.WriteAllText(ConfigPath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }
}
