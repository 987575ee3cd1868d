using System.Security.Cryptography;
using System.Text.Json;

namespace GalriVo.Services;

/// <summary>Settings of the board's HTTP API for the phone.</summary>
public sealed class BoardApiSettings
{
    public bool Enabled { get; set; } = true;
    public int Port { get; set; } = 7841;
    public string ApiToken { get; set; } = "";
    public bool ListenAllInterfaces { get; set; } = true;
}

/// <summary>board-api.json beside board.json.</summary>
public static class BoardApiSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static string SettingsPath => Path.Combine(BoardStore.BoardRoot, "board-api.json");

    /// <summary>The defaults when the file is missing or unreadable.</summary>
    public static BoardApiSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<BoardApiSettings>(File.ReadAllText(SettingsPath), JsonOptions) ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            AppDiagnostics.LogException("API", ex, "API-Einstellungen nicht lesbar, Standardwerte");
        }
        return new BoardApiSettings();
    }

    public static void Save(BoardApiSettings settings)
    {
        Directory.CreateDirectory(BoardStore.BoardRoot);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, JsonOptions));
    }

    /// <summary>A new random token, saved with the settings and returned.</summary>
    public static string RegenerateToken(BoardApiSettings settings)
    {
        settings.ApiToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        Save(settings);
        return settings.ApiToken;
    }
}
