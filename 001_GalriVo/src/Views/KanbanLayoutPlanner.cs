/*
 * Decides between the wide 4-column board and a narrow mode, and gives a column width for narrow
 * mode. Sizes of zero or less are not applied.
 */
using System;

namespace GalriVo.Views;

public readonly record struct KanbanLayoutDecision(
    bool ShouldApply,
    bool UseWideLayout,
    double? NarrowColumnWidth);

/// <summary>
/// Entscheidet Breitband (4 Spalten, 100% Breite) vs. schmaler Modus und berechnet Spaltenbreiten.
/// </summary>
public static class KanbanLayoutPlanner
{
    public const double WideLayoutBreakpoint = 900;
    public const double MinColumnWidth = 220;
    public const double ColumnGap = 12;
    public const double PageHorizontalPadding = 24;

    public static KanbanLayoutDecision Compute(double pageWidth)
    {
        // A zero or negative width, as before the first layout pass, gives a decision with
        // ShouldApply false.
        if (pageWidth <= 0)
            return new KanbanLayoutDecision(false, false, null);

        if (pageWidth >= WideLayoutBreakpoint)
            return new KanbanLayoutDecision(true, true, null);

        var innerWidth = Math.Max(0, pageWidth - PageHorizontalPadding);
        if (innerWidth <= 0)
            return new KanbanLayoutDecision(false, false, null);

        // Passend zur Fensterbreite: 1–4 Spalten, kein Zwang zu 4 bei schmalem Fenster.
        const double columnWidthWithGap = MinColumnWidth + ColumnGap;
        // Example: width 700 gives inner width 676, (676+12)/232 = 2.96, so 2 columns. Because 900
        // and above is wide, narrow mode yields at most 3 columns.
        var visibleColumns = Math.Max(1, Math.Min(4, (int)((innerWidth + ColumnGap) / columnWidthWithGap)));
        // Continuing the example: (676−12)/2 = 332. Width 200 gives 1 column clamped up to 220,
        // wider than the space available.
        var columnWidth = Math.Max(MinColumnWidth, (innerWidth - ColumnGap * (visibleColumns - 1)) / visibleColumns);
        return new KanbanLayoutDecision(true, false, columnWidth);
    }
}
