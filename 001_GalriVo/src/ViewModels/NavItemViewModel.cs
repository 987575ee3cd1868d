/*
 * Describes navigation entries, each pairing a board section with a label, an icon glyph and a
 * hover hint, and groups them into three fixed lists plus a combined list. The Mehr, Tools and
 * Einstellungen constants hold label, icon and hint text for grouping entries that have no section
 * and are not in these lists.
 */
using GalriVo.Models;

namespace GalriVo.ViewModels;

public sealed class NavItemViewModel
{
    public const string MehrLabel = "Projekte und Archiv";
    public const string MehrIcon = "▣";
    public const string MehrHint = "Projekte und Archiv";

    public const string ToolsLabel = "Inhalt & Werkzeuge";
    public const string ToolsIcon = "⬡";
    public const string ToolsHint = "Zusatz-Anwendungen (YouTube, Sprache)";

    public const string EinstellungenLabel = "Weitere & System";
    public const string EinstellungenIcon = "◎";
    public const string EinstellungenHint = "Token, Dispatch, Skills und KI-Setup";

    /// <summary>
    /// Init-only properties keep entries unchanged after the list initializers build them; the text
    /// properties default to empty strings, not null.
    /// </summary>
    public BoardNavSection Section { get; init; }
    public string Label { get; init; } = "";
    public string Icon { get; init; } = "";
    public string Hint { get; init; } = "";

    /// <summary>
    /// Entry order here carries through into All, so reordering this list reorders All.
    /// </summary>
    public static IReadOnlyList<NavItemViewModel> Haupt { get; } =
    [
        new() { Section = BoardNavSection.Mail,       Label = "Wichtige Mails", Icon = "✉",  Hint = "Gmail und GMX per IMAP — nur Wichtiges, Werbung wird ausgeblendet" },
        new() { Section = BoardNavSection.Delegations,Label = "Laufende Aufträge",     Icon = "◉",  Hint = "Brückenaufträge, Modell/Stufe, Lebenszeichen und heutiger Laufzettel" },
        new() { Section = BoardNavSection.Board,      Label = "Aufgaben",       Icon = "▦",  Hint = "Aufgaben planen und ihren Stand sehen" },
        new() { Section = BoardNavSection.Chat,       Label = "Arbeitsplatz",   Icon = "✎",  Hint = "Mit der KI arbeiten und laufende Agenten mitlesen" },
        new() { Section = BoardNavSection.Transcript, Label = "Mitschnitte",     Icon = "≋",  Hint = "Vorhandene Mitschnitte lesen; Brückenlogs stehen bei den laufenden Aufträgen" },
    ];

    public static IReadOnlyList<NavItemViewModel> Mehr { get; } =
    [
        new() { Section = BoardNavSection.Projekte, Label = "Projekte",  Icon = "◫",  Hint = "Übersicht aller Projekte" },
        new() { Section = BoardNavSection.Archiv,   Label = "Archiv",     Icon = "◷",  Hint = "Erledigte und archivierte Aufgaben" },
    ];

    public static IReadOnlyList<NavItemViewModel> System { get; } =
    [
        new() { Section = BoardNavSection.Logs,       Label = "Aktivitätsprotokoll",        Icon = "≡",  Hint = "Technische Ereignisse und Fehler nachlesen" },
    ];

    /// <summary>
    /// Static initializers run top to bottom, so this line must stay below Haupt, Mehr and System.
    /// Otherwise it would read null lists and fail. The result holds 5 + 2 + 1 = 8 entries and
    /// excludes the Tools and Einstellungen constants.
    /// </summary>
    public static IReadOnlyList<NavItemViewModel> All { get; } = Haupt.Concat(Mehr).Concat(System).ToArray();
}
