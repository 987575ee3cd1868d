/*
 * Brings the card of the selected delegation run into view. This happens whenever the selected ID
 * changes, the page loads or the page becomes visible again. The ID comes from
 * Delegations.SelectedRunId on the DataContext through a dependency-property binding, whose change
 * callback triggers the scroll.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GalriVo.Models;

namespace GalriVo.Views;

public partial class DelegationsPage : UserControl
{
    /// <summary>
    /// The change callback runs on every new value; the default is an empty string, which
    /// RevealSelectedRun ignores.
    /// </summary>
    public static readonly DependencyProperty SelectedRunIdProperty =
        DependencyProperty.Register(
            nameof(SelectedRunId),
            typeof(string),
            typeof(DelegationsPage),
            new PropertyMetadata(string.Empty, (d, _) => ((DelegationsPage)d).RevealSelectedRun()));

    public string SelectedRunId
    {
        get => (string)GetValue(SelectedRunIdProperty);
        set => SetValue(SelectedRunIdProperty, value);
    }

    public DelegationsPage()
    {
        InitializeComponent();

        // The path resolves against the DataContext, so it must expose a Delegations object with a
        // SelectedRunId.
        SetBinding(SelectedRunIdProperty, new System.Windows.Data.Binding("Delegations.SelectedRunId"));

        Loaded += (_, _) => RevealSelectedRun();
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                RevealSelectedRun();
            }
        };
    }

    private void RevealSelectedRun()
    {
        if (string.IsNullOrEmpty(SelectedRunId))
        {
            return;
        }

        // Queued at Loaded priority so that item containers exist. If no item has a matching Id or
        // its container has not been generated, nothing scrolls.
        Dispatcher.BeginInvoke(
            () =>
            {
                var run = RunCards.Items.OfType<DelegationProgress>().FirstOrDefault(item => item.Id == SelectedRunId);
                if (run is not null && RunCards.ItemContainerGenerator.ContainerFromItem(run) is FrameworkElement container)
                {
                    container.BringIntoView();
                }
            },
            DispatcherPriority.Loaded);
    }
}
