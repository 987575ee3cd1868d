/*
 * Wraps one AgentStreamEvent for display by turning its values into ready-made strings and flags
 * once, in the constructor. Source, Kind and RunId are read live from the wrapped event, and the
 * Is… flags let the view pick a style per kind.
 */
using GalriVo.Models;

namespace GalriVo.ViewModels;

/// <summary>Anzeigeeintrag von <see cref="AgentStreamEvent"/>. Die rohen Felder werden als
/// reine Durchreichwerte exponiert.</summary>
public sealed class AgentStreamEntryViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public AgentStreamEntryViewModel(AgentStreamEvent entry)
    {
        Entry = entry;
        // The UTC timestamp is shown in local time with a 24-hour clock, for example 14:05:09.
        TimeDisplay = entry.TimestampUtc.ToLocalTime().ToString("HH:mm:ss");
        KindLabel = AgentStreamKinds.Label(entry.Kind);
        Text = entry.Text;
        // A null Detail becomes an empty string, so bindings never see null and HasDetail stays
        // false for null, empty or whitespace-only detail.
        Detail = entry.Detail ?? "";
        HasDetail = !string.IsNullOrWhiteSpace(Detail);
    }

    public AgentStreamEvent Entry { get; }

    public string TimeDisplay { get; }

    /// <summary><see cref="AgentStreamKinds.Label"/>, bereits aufgelöst.</summary>
    public string KindLabel { get; }

    public string Text { get; }

    public string Detail { get; }

    /// <summary>Nur gesetzt, wenn es etwas zu entfalten gibt.</summary>
    public bool HasDetail { get; }

    public string Source => Entry.Source;
    public string Kind => Entry.Kind;
    public string RunId => Entry.RunId;

    public bool IsDenken => Entry.Kind == AgentStreamKinds.Denken;
    public bool IsAntwort => Entry.Kind == AgentStreamKinds.Antwort;
    public bool IsWerkzeug => Entry.Kind == AgentStreamKinds.Werkzeug;
    public bool IsFehler => Entry.Kind == AgentStreamKinds.Fehler;
    public bool IsErgebnis => Entry.Kind == AgentStreamKinds.Ergebnis;
}
