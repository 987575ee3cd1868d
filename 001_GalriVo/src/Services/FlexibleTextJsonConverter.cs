/*
 * Reads a JSON value into a string whatever its form and writes it back as a plain JSON string. A
 * string is taken as it is, and an array becomes its non-empty items joined by newlines, nested
 * arrays included. At the top level a JSON null becomes an empty string. Other values are turned
 * into text: numbers in invariant culture, booleans as "true" or "false", and objects as their raw
 * JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalriVo.Services;

/// <summary>Liest Text wie `ragHint` als String ODER als JSON-Array von Strings (Legacy-Dateien).</summary>
public sealed class FlexibleTextJsonConverter : JsonConverter<string?>
{
    /// <summary>
    /// Makes Read run for JSON null too, so null becomes "", while Write passes a null value on and
    /// it is written as JSON null.
    /// </summary>
    public override bool HandleNull => true;

    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        ReadFlexibleText(ref reader) ?? "";

    public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value);

    internal static string? ReadFlexibleText(ref Utf8JsonReader reader)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
                return reader.GetString();
            case JsonTokenType.StartArray:
            {
                var parts = new List<string>();
                // A nested array is read by the recursive call up to its own end, so this loop
                // continues after it; ["a", "", null, ["b","c"], 5] becomes "a", "b" and "c"
                // joined by a newline, then "5", with the empty string and the null dropped.
                while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                {
                    var item = ReadFlexibleText(ref reader);
                    if (!string.IsNullOrEmpty(item))
                        parts.Add(item);
                }
                return string.Join(Environment.NewLine, parts);
            }
            case JsonTokenType.Null:
                return null;
            default:
                return ReadScalarAsText(ref reader);
        }
    }

    private static string? ReadScalarAsText(ref Utf8JsonReader reader)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
                return reader.GetString() ?? "";
            case JsonTokenType.Number:
                // Integers that fit in a long keep their exact digits; other numbers go through
                // double, so 1.5 becomes "1.5".
                if (reader.TryGetInt64(out var intVal))
                    return intVal.ToString(System.Globalization.CultureInfo.InvariantCulture);
                return reader.GetDouble().ToString(System.Globalization.CultureInfo.InvariantCulture);
            case JsonTokenType.True:
                return "true";
            case JsonTokenType.False:
                return "false";
            case JsonTokenType.Null:
                return "";
            default:
                // ParseValue consumes the whole object and leaves the reader on its last token, as
                // a converter must.
                using (var doc = JsonDocument.ParseValue(ref reader))
                    return doc.RootElement.ValueKind == JsonValueKind.String ? doc.RootElement.GetString() ?? "" : doc.RootElement.GetRawText();
        }
    }
}
