/*
 * Reads and writes the dispatch settings as JSON under the board root and picks the agent model
 * name from them. A missing file, or one holding JSON null, yields defaults that are also written
 * to disk. A file that cannot be read or parsed yields defaults in memory only, so it stays as it
 * is. ResolveAgentModel reloads the settings on each call.
 */
using System.IO;
using System.Text.Json;
using GalriVo.Models;

namespace GalriVo.Services;

public static class DispatchSettingsStore
{
    public const string DefaultAgentModel = "auto";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    public static string SettingsPath => Path.Combine(BoardStore.BoardRoot, "dispatch-settings.json");

    public static DispatchSettings Load()
    {
        try
        {
            // If writing the defaults throws, the catch below still returns defaults, only
            // unsaved.
            if (!File.Exists(SettingsPath))
                return CreateDefault(persist: true);
            return JsonSerializer.Deserialize<DispatchSettings>(File.ReadAllText(SettingsPath), JsonOptions) ?? CreateDefault(persist: true);
        }
        catch
        {
            return new DispatchSettings();
        }
    }

    public static void Save(DispatchSettings settings)
    {
        Directory.CreateDirectory(BoardStore.BoardRoot);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, JsonOptions));
    }

    public static string ResolveAgentModel()
    {
        var settings = Load();
        // The value is trimmed, so " x " resolves to "x", while null, empty or whitespace falls
        // back to "auto".
        var model = settings.CursorAgentModel?.Trim();
        if (!string.IsNullOrWhiteSpace(model))
            return model;
        return DefaultAgentModel;
    }

    private static DispatchSettings CreateDefault(bool persist)
    {
        var defaults = new DispatchSettings();
        if (persist)
            Save(defaults);
        return defaults;
    }
}
