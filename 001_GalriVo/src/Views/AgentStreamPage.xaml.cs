/*
 * Keeps the agent stream scrolled to its newest entry by watching the visible-entry collection of
 * the current view model. It re-subscribes whenever the DataContext changes.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using GalriVo.ViewModels;

namespace GalriVo.Views;

public partial class AgentStreamPage : UserControl
{
    public AgentStreamPage()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => AnStromHaengen();
    }

    /// <summary>
    /// Accepts either the stream view model itself or a MainViewModel that holds one; any other
    /// DataContext yields null.
    /// </summary>
    private AgentStreamViewModel? Strom => DataContext switch
    {
        AgentStreamViewModel strom => strom,
        MainViewModel mainViewModel => mainViewModel.AgentStream,
        _ => null
    };

    private INotifyCollectionChanged? _beobachtet;

    private void AnStromHaengen()
    {
        // Detaching from the previous collection first prevents duplicate or stale handlers after
        // repeated DataContext changes.
        if (_beobachtet is not null)
        {
            _beobachtet.CollectionChanged -= OnEntriesChanged;
        }

        _beobachtet = Strom?.VisibleEntries as INotifyCollectionChanged;
        if (_beobachtet is not null)
        {
            _beobachtet.CollectionChanged += OnEntriesChanged;
        }
    }

    private void OnEntriesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action != NotifyCollectionChangedAction.Add)
        {
            return;
        }

        var strom = Strom;
        if (strom?.AutoScroll != true)
        {
            return;
        }

        // Deferred so the added item is laid out before scrolling; otherwise ScrollToEnd could
        // stop short of it.
        Dispatcher.BeginInvoke(() => StreamScroll.ScrollToEnd());
    }
}
