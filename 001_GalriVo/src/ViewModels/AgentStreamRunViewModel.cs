/*
 * Collects the entries of one agent run in arrival order and derives a header state from them. Add
 * appends an entry, updates the counters, error flag, last line and finished flag, then raises
 * change notifications for the computed properties. IsRunning depends on the current clock, so the
 * running/still state only changes in the view when NotifyStateChanged is called, either by Add or
 * from outside.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalriVo.Models;

namespace GalriVo.ViewModels;

/// <summary>
/// Ein Lauf mit Kopfzeile (Quelle, Aufgabe, Zustand) und seinen Schritten in chronologischer Reihenfolge.
/// </summary>
public sealed partial class AgentStreamRunViewModel : ObservableObject
{
    /// <summary>Wie lange ohne neuen Eintrag gilt ein Lauf als "still" statt "läuft".</summary>
    public static readonly TimeSpan Stillstand = TimeSpan.FromMinutes(3);

    public AgentStreamRunViewModel(string runId, string source, string taskId)
    {
        RunId = runId;
        Source = source;
        TaskId = taskId;
        // With an empty or whitespace task id the title becomes, for example, "Agent — freier
        // Lauf", otherwise "Agent — T42".
        Title = string.IsNullOrWhiteSpace(taskId)
            ? $"{source} — freier Lauf"
            : $"{source} — {taskId}";
    }

    public string RunId { get; }

    /// <summary>Für den Benutzer sichtbare Quelle des Laufs.</summary>
    public string Source { get; }

    public string TaskId { get; }

    /// <summary>Kopfzeile: Quelle und Aufgabe.</summary>
    public string Title { get; }

    [ObservableProperty]
    private int _entryCount;

    [ObservableProperty]
    private bool _hasError;

    [ObservableProperty]
    private bool _isFinished;

    [ObservableProperty]
    private DateTime _lastActivityUtc = DateTime.UtcNow;

    [ObservableProperty]
    private string _lastLine = "";

    public List<AgentStreamEntryViewModel> Entries { get; } = new();

    public string LastActivityDisplay => LastActivityUtc.ToLocalTime().ToString("HH:mm:ss");

    /// <summary>Zweite Kopfzeile: Zustand und Schrittzahl — bewusst nicht die Quellenzeile wiederholen.</summary>
    public string ZeileZwei => $"{StateLabel} · {EntryCount} {(EntryCount == 1 ? "Schritt" : "Schritte")}";

    /// <summary>
    /// Computed from the clock on every read: a run whose last entry is 3 minutes or more old reads
    /// as not running, even though no property changed.
    /// </summary>
    public bool IsRunning => !IsFinished && DateTime.UtcNow - LastActivityUtc < Stillstand;

    /// <summary>
    /// Error wins over everything, then running, then finished, otherwise "still". A run that
    /// received an error entry shows "Fehler" even after it has finished.
    /// </summary>
    public string StateLabel => HasError ? "Fehler" : IsRunning ? "läuft" : IsFinished ? "beendet" : "still";

    public void Add(AgentStreamEntryViewModel entry)
    {
        Entries.Add(entry);
        EntryCount = Entries.Count;
        // Takes the entry's own timestamp rather than the current time, so replayed or delayed
        // entries can make a run look still at once.
        LastActivityUtc = entry.Entry.TimestampUtc;
        if (entry.IsFehler)
            HasError = true;
        // Only answer, result, status and error entries replace the last line; thinking and tool
        // steps leave it unchanged.
        if (entry.Kind is AgentStreamKinds.Antwort or AgentStreamKinds.Ergebnis or AgentStreamKinds.Status or AgentStreamKinds.Fehler)
            LastLine = Kuerzen(entry.Text);
        // A run counts as finished on any result entry, on a status text starting with "Lauf
        // beendet", or on an error text containing "beendet", all compared case-insensitively.
        // Once set, the flag is never cleared here.
        if (entry.Kind == AgentStreamKinds.Ergebnis
            || (entry.Kind == AgentStreamKinds.Status && entry.Text.StartsWith("Lauf beendet", StringComparison.OrdinalIgnoreCase))
            || (entry.Kind == AgentStreamKinds.Fehler && entry.Text.Contains("beendet", StringComparison.OrdinalIgnoreCase)))
            IsFinished = true;
        // The computed properties have no backing field, so without this call the header would not
        // refresh after an entry is added.
        NotifyStateChanged();
    }

    public void NotifyStateChanged()
    {
        OnPropertyChanged(nameof(IsRunning));
        OnPropertyChanged(nameof(StateLabel));
        OnPropertyChanged(nameof(ZeileZwei));
        OnPropertyChanged(nameof(LastActivityDisplay));
    }

    private static string Kuerzen(string text)
    {
        var zeile = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Line breaks become spaces first, so a 200-character text spread over several lines ends
        // up as its first 120 characters plus "…", 121 characters in total.
        return zeile.Length <= 120 ? zeile : zeile[..120] + "…";
    }
}
