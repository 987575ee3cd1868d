using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalriVo.Models;

/// Status einer Digitalen Stellvertretung – Schema v1 des Offene-Angaben-Kanals.
public static class OffeneAngabeStatus
{
    /// <summary>
    /// These string values are written to JSON verbatim; changing one breaks entries already
    /// stored.
    /// </summary>
    public const string Offen = "offen";
    public const string Eingetragen = "eingetragen";
    public const string Uebernommen = "uebernommen";
    public const string NichtNoetig = "nicht_noetig";
}

/// Ein Eintrag im Kanal "Offene Angaben" – gemeinsamer Kanal zwischen dem
/// Board-Nutzer (als KI) und der Digitalen Stellvertretung (als Nutzer).
///
/// Maßgebliches Schema: `scripts/digital-stellvertretung/vertrag.md` (v1).
/// Felder folgen dem Vertrag wortgleich – niemals eigene Kurzformen im JSON
/// (kein ts/pr/hw/qu/od/antw/von/eingetragen). `ExtensionData` hält alle
/// unbekannten Felder fest und schreibt sie unverändert zurück (Forward-Compat
/// zur Web-UI, vertrag.md §5.4).
public sealed class OffeneAngabe
{
    /// <summary>
    /// JSON names must match the contract word for word; renaming a property name breaks the shared
    /// channel.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("projekt")]
    public string? Projekt { get; set; }

    [JsonPropertyName("gruppe")]
    public string Gruppe { get; set; } = "";

    [JsonPropertyName("frage")]
    public string Frage { get; set; } = "";

    [JsonPropertyName("hilfe")]
    public string? Hilfe { get; set; }

    [JsonPropertyName("beispiel")]
    public string? Beispiel { get; set; }

    [JsonPropertyName("ziel")]
    public string? Ziel { get; set; }

    /// <summary>
    /// Priority defaults to "mittel" when the field is absent from the JSON.
    /// </summary>
    [JsonPropertyName("prioritaet")]
    public string Prioritaet { get; set; } = "mittel";

    /// <summary>
    /// New or incomplete entries start as open; only the OffeneAngabeStatus constants are expected
    /// here.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = OffeneAngabeStatus.Offen;

    [JsonPropertyName("wert")]
    public string? Wert { get; set; }

    [JsonPropertyName("notiz")]
    public string? Notiz { get; set; }

    /// <summary>
    /// Timestamps stay strings so they round-trip exactly as written by the other side.
    /// </summary>
    [JsonPropertyName("eingetragen_am")]
    public string? EingetragenAm { get; set; }

    [JsonPropertyName("uebernommen_am")]
    public string? UebernommenAm { get; set; }

    [JsonPropertyName("uebernommen_von")]
    public string? UebernommenVon { get; set; }

    [JsonPropertyName("uebernommen_notiz")]
    public string? UebernommenNotiz { get; set; }

    /// Alle Felder, die dieses Koordinator-Programm nicht kennt – werden
    /// unverändert zurückgeschrieben (vertrag.md §5.4 Forward-Compat).
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

/// Die Datei offene-angaben.json; unbekannte Felder bleiben wie bei OffeneAngabe erhalten.
public sealed class OffeneAngabenDocument
{
    [JsonPropertyName("angaben")]
    public List<OffeneAngabe> Angaben { get; set; } = new();

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}
