/*
 * Chooses between the wide and narrow Kanban layouts from the page width. The choice is recomputed
 * on every size change and, deferred until layout, after loading and whenever the page becomes
 * visible. KanbanLayoutPlanner makes the decision, and this code applies it to the layout panels
 * and column widths.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GalriVo.ViewModels;

namespace GalriVo.Views;

public partial class BoardPage : UserControl
{
    public BoardPage()
    {
        InitializeComponent();
        Loaded += (_, _) => ScheduleKanbanLayoutUpdate();
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is true)
            {
                ScheduleKanbanLayoutUpdate();
            }
        };
    }

    private void BoardPage_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateKanbanLayout(e.NewSize.Width);
    }

    private void ScheduleKanbanLayoutUpdate()
    {
        // ActualWidth is only valid after layout, so the update waits for Loaded priority.
        Dispatcher.BeginInvoke(
            () => UpdateKanbanLayout(ActualWidth),
            DispatcherPriority.Loaded);
    }

    private void UpdateKanbanLayout(double width)
    {
        var decision = KanbanLayoutPlanner.Compute(width);
        // When the planner declines, the current visibility and widths stay as they are.
        if (!decision.ShouldApply)
        {
            return;
        }

        KanbanWideLayout.Visibility = decision.UseWideLayout ? Visibility.Visible : Visibility.Collapsed;
        KanbanNarrowLayout.Visibility = decision.UseWideLayout ? Visibility.Collapsed : Visibility.Visible;

        // The width is set on all four narrow columns only when the planner supplies one.
        if (!decision.UseWideLayout && decision.NarrowColumnWidth is { } columnWidth)
        {
            InboxNarrow.Width = columnWidth;
            ReadyNarrow.Width = columnWidth;
            WorkNarrow.Width = columnWidth;
            DoneNarrow.Width = columnWidth;
        }
    }
}
