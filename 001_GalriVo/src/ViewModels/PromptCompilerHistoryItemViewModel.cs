/*
 * Turns a stored history entry into display text once, in the constructor, so later changes to the
 * entry are not reflected; only IsExpanded and IsHighlighted are observable UI state.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalriVo.Models;

namespace GalriVo.ViewModels;

public sealed partial class PromptCompilerHistoryItemViewModel : ObservableObject
{
    public PromptCompilerHistoryItemViewModel(PromptCompilerHistoryEntry entry)
    {
        Entry = entry;
        UserText = entry.UserText;
        CompiledMarkdown = entry.CompiledMarkdown;
        MetaLine = entry.MetaLine;
        // Parses with the current culture while keeping UTC kind; text that does not parse is
        // shown as stored.
        TimestampDisplay = DateTime.TryParse(entry.Utc, null, System.Globalization.DateTimeStyles.RoundtripKind, out var utc)
            ? utc.ToLocalTime().ToString("dd.MM.yyyy HH:mm")
            : entry.Utc;
        // E.g. RAG used, 3 hits, 120 ms, blank security label and approved jury give "LorbeRo +
        // RAG (3 Treffer · 120 ms · Stufe ? · Jury OK)".
        ExpanderHeader = entry.RagUsed
            ? $"LorbeRo + RAG ({entry.HitCount} Treffer · {entry.TotalMs} ms · {FormatSecurity(entry)} · Jury {(entry.JuryApproved ? "OK" : "FAIL")})"
            : $"LorbeRo ({entry.TotalMs} ms · {FormatSecurity(entry)} · Jury {(entry.JuryApproved ? "OK" : "FAIL")})";
        IsExpanded = false;
    }

    public PromptCompilerHistoryEntry Entry { get; }
    public string Id => Entry.Id;
    public string UserText { get; }
    public string CompiledMarkdown { get; }
    public string MetaLine { get; }
    public string TimestampDisplay { get; }
    public string ExpanderHeader { get; }

    private static string FormatSecurity(PromptCompilerHistoryEntry entry)
    {
        return string.IsNullOrWhiteSpace(entry.SecurityLabel) ? "Stufe ?" : entry.SecurityLabel;
    }

    [ObservableProperty]
    private bool _isExpanded;

    [ObservableProperty]
    private bool _isHighlighted;
}
