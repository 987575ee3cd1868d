/*
 * Reads and writes a settings object as indented camel-case JSON in a named file under the board
 * root. Load falls back to a fresh default instance when the file is missing, when it holds JSON
 * null, or when it cannot be read or parsed. Save creates the folder first and overwrites the
 * whole file.
 */
using System.Text.Json;

namespace GalriVo.Services;

/// <summary>A tool's JSON settings file beside board.json, camel-cased like board-api.json.</summary>
public static class ToolSettingsFile
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static string PathOf(string fileName) => Path.Combine(BoardStore.BoardRoot, fileName);

    /// <summary>The defaults when the file is missing or unreadable.</summary>
    public static T Load<T>(string fileName) where T : new()
    {
        var path = PathOf(fileName);
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions) ?? new T();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // The failure is logged under the TOOLS tag, and the defaults are returned. Exception
            // types other than these three still reach the caller.
            AppDiagnostics.LogException("TOOLS", ex, fileName + " nicht lesbar, Standardwerte");
        }
        return new T();
    }

    public static void Save<T>(string fileName, T settings)
    {
        Directory.CreateDirectory(BoardStore.BoardRoot);
        File.WriteAllText(PathOf(fileName), JsonSerializer.Serialize(settings, JsonOptions));
    }
}
