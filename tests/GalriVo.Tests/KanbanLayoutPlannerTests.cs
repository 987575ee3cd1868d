/*
 * Pins KanbanLayoutPlanner.Compute: width 900 gives the wide four-column layout with no column
 * width. Narrower widths share the inner width among as many columns as fit, never going below
 * MinColumnWidth. Widths with no room inside the padding leave the layout alone.
 */
using GalriVo.Views;

namespace GalriVo.Tests;

public class KanbanLayoutPlannerTests : TestRoot
{
    [Fact]
    public void Board_at_breakpoint_width_uses_the_wide_four_column_layout()
    {
        Assert.Equal(new KanbanLayoutDecision(true, true, null), KanbanLayoutPlanner.Compute(900));
    }

    [Fact]
    public void Narrow_board_fits_as_many_columns_as_the_width_allows_and_shares_the_rest()
    {
        // 700 - 24 padding = 676; two columns of 220 plus one gap fit, three do not.
        Assert.Equal(new KanbanLayoutDecision(true, false, 332), KanbanLayoutPlanner.Compute(700));
    }

    [Fact]
    public void Columns_never_shrink_below_the_minimum_width()
    {
        // At 200 only 176 remains inside the padding, so the width is clamped up to the minimum.
        Assert.Equal(new KanbanLayoutDecision(true, false, KanbanLayoutPlanner.MinColumnWidth), KanbanLayoutPlanner.Compute(200));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(24)]
    public void Width_without_room_inside_the_padding_keeps_the_current_layout(double width)
    {
        // At 24 the padding uses up the whole width, just as at 0.
        Assert.False(KanbanLayoutPlanner.Compute(width).ShouldApply);
    }
}
