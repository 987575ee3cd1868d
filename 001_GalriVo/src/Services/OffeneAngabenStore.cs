using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalriVo.Models;

namespace GalriVo.Services;

/// <summary>
/// The "Offene Angaben" file in the board root, shared with the agents; this program only reads
/// and writes it, never creates it.
/// </summary>
public static class OffeneAngabenStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        // Absent fields stay absent, and umlauts stay readable for the other side.
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public static string FilePath => Path.Combine(BoardStore.BoardRoot, "offene-angaben.json");

    /// <summary>Throws FileNotFoundException (or DirectoryNotFoundException) when the file is missing.</summary>
    public static OffeneAngabenDocument Load() =>
        JsonSerializer.Deserialize<OffeneAngabenDocument>(File.ReadAllText(FilePath), JsonOptions)
        ?? throw new InvalidDataException($"{FilePath} enthält kein Dokument.");

    public static void Save(OffeneAngabenDocument document) =>
        File.WriteAllText(FilePath, JsonSerializer.Serialize(document, JsonOptions));
}
