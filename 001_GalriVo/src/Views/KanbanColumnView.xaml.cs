/*
 * Reusable Kanban column control. It exposes its header text, status dot brush, task collection,
 * task count and selected task as dependency properties so XAML can bind and style them. It has no
 * logic of its own beyond the property wrappers. The count is a separate property and is not
 * derived from the collection.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GalriVo.Views;

public partial class KanbanColumnView : UserControl
{
    /// <summary>
    /// Registered without metadata, so an unset title reads as null.
    /// </summary>
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(KanbanColumnView));

    public static readonly DependencyProperty SubtitleProperty =
        DependencyProperty.Register(nameof(Subtitle), typeof(string), typeof(KanbanColumnView));

    public static readonly DependencyProperty DotBrushProperty =
        DependencyProperty.Register(nameof(DotBrush), typeof(Brush), typeof(KanbanColumnView));

    /// <summary>
    /// Typed as IEnumerable so any collection can be bound, observable or not.
    /// </summary>
    public static readonly DependencyProperty TasksProperty =
        DependencyProperty.Register(nameof(Tasks), typeof(IEnumerable), typeof(KanbanColumnView));

    /// <summary>
    /// Defaults to 0 and is independent of Tasks; the binding source must keep the two in step.
    /// </summary>
    public static readonly DependencyProperty TaskCountProperty =
        DependencyProperty.Register(nameof(TaskCount), typeof(int), typeof(KanbanColumnView));

    /// <summary>
    /// Binds two-way by default, so a selection made in this column goes back to the bound source
    /// without writing Mode=TwoWay.
    /// </summary>
    public static readonly DependencyProperty SelectedTaskProperty =
        DependencyProperty.Register(
            nameof(SelectedTask),
            typeof(object),
            typeof(KanbanColumnView),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public KanbanColumnView()
    {
        InitializeComponent();
    }

    public string Title
    {
        // The wrappers only forward to GetValue and SetValue; bindings and styles set values
        // without calling them, so logic placed here would be skipped.
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Subtitle
    {
        get => (string)GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }

    public Brush DotBrush
    {
        get => (Brush)GetValue(DotBrushProperty);
        set => SetValue(DotBrushProperty, value);
    }

    public IEnumerable Tasks
    {
        get => (IEnumerable)GetValue(TasksProperty);
        set => SetValue(TasksProperty, value);
    }

    public int TaskCount
    {
        get => (int)GetValue(TaskCountProperty);
        set => SetValue(TaskCountProperty, value);
    }

    public object? SelectedTask
    {
        get => GetValue(SelectedTaskProperty);
        set => SetValue(SelectedTaskProperty, value);
    }
}
