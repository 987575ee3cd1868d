/*
 * Plain table row whose values are set once at initialization, already formatted for display; the
 * class computes nothing and raises no change notifications.
 */
namespace GalriVo.ViewModels;

/// <summary>
/// Eine Zeile in der Auswertungstabelle.
/// </summary>
public sealed class RagEventRowViewModel
{
    public string UtcDisplay { get; init; } = "";
    public string Query { get; init; } = "";
    public string Mode { get; init; } = "";
    public int HitCount { get; init; }
    public int RagTotal { get; init; }
    public int WithoutTotal { get; init; }
    public int Saved { get; init; }
    public string SavedPctDisplay { get; init; } = "";
    public string HitPathsSummary { get; init; } = "";
    public string HitPathsDisplay { get; init; } = "";
    public string TokenSummaryDisplay { get; init; } = "";
    /// <summary>
    /// Widths are used as given; nothing here scales or clamps them.
    /// </summary>
    public double RagBarWidth { get; init; }
    public double WithoutBarWidth { get; init; }
    public int Index { get; init; }
    public int CumulativeSaved { get; init; }
}
