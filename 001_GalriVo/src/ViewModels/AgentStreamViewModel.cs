/*
 * Gathers agent stream events into one view model per run, keeps the runs ordered by last
 * activity, and exposes the filtered rows of the selected run. The constructor loads recent events
 * and sorts once. Outside inspection mode it then marks everything read and subscribes to appended
 * batches. Each batch is marshalled to the UI dispatcher, merged through Aufnehmen and resorted,
 * and the visible rows are rebuilt only when the selected run received entries. A ten-second timer
 * refreshes run states and the headline, while selection and both filter flags rebuild the visible
 * rows through their generated change hooks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalriVo.Models;
using GalriVo.Services;

namespace GalriVo.ViewModels;

/// <summary>
/// Das Laufzeit-Board: jeder Lauf bekommt einen eigenen Eintrag im Verlauf, die Zeilen
/// des gewählten Laufs lassen sich nach Art filtern.
/// </summary>
public sealed partial class AgentStreamViewModel : ObservableObject
{
    /// <summary>
    /// Per-run cap: when a run holds more entries, the oldest are cut from the front, e.g. 1501
    /// entries lead to RemoveRange(0, 1), leaving 1500.
    /// </summary>
    private const int MaxEntriesJeLauf = 1500;

    private readonly DispatcherTimer _tick;
    /// <summary>
    /// Keys compare case-insensitively, so ids differing only in case share one run.
    /// </summary>
    private readonly Dictionary<string, AgentStreamRunViewModel> _runsById = new(StringComparer.OrdinalIgnoreCase);

    [ObservableProperty]
    private AgentStreamRunViewModel? _selectedRun;
    public ObservableCollection<AgentStreamRunViewModel> Runs { get; } = new();
    public ObservableCollection<AgentStreamEntryViewModel> VisibleEntries { get; } = new();

    [ObservableProperty]
    private bool _showDenken = true;

    [ObservableProperty]
    private bool _showWerkzeuge = true;

    [ObservableProperty]
    private string _headline = "Noch nichts mitgeschnitten.";

    [ObservableProperty]
    private string _hinweis = "";

    [ObservableProperty]
    private bool _autoScroll = true;

    public AgentStreamViewModel()
    {
        // The periodic refresh lets run state and headline change even when no new events arrive.
        _tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _tick.Tick += (_, _) =>
        {
            foreach (var run in Runs)
            {
                run.NotifyStateChanged();
            }
            UpdateHeadline();
        };
        _tick.Start();

        // Sorting is skipped per event during the bulk load; SortRuns below orders everything
        // once.
        foreach (var eintrag in AgentStreamService.LoadRecent(2, 4000))
        {
            Aufnehmen(eintrag, sortieren: false);
        }
        SortRuns();

        // Prüfmodus: keine laufende Anzeige.
        if (InspectionMode.Enabled)
        {
            // In inspection mode the timer stops and nothing is subscribed or watched, so the
            // board shows only the loaded snapshot.
            _tick.Stop();
            SelectedRun = Runs.FirstOrDefault();
            UpdateHeadline();
            return;
        }
        AgentStreamService.MarkAllRead();
        // The handler is attached before watching starts, so batches reported right after the
        // start reach it.
        AgentStreamService.EventsAppended += OnEventsAppended;
        AgentStreamService.StartWatching();

        SelectedRun = Runs.FirstOrDefault();
        UpdateHeadline();
    }

    public bool HatLaufendeAgenten => Runs.Any(r => r.IsRunning);

    /// <summary>
    /// Neue Ereignisse werden am UI-Thread in ihre Läufe aufgenommen.
    /// </summary>
    private void OnEventsAppended(IReadOnlyList<AgentStreamEvent> entries)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Without an application dispatcher the batch is dropped rather than touching UI
        // collections from another thread.
        if (dispatcher is null)
        {
            return;
        }
        dispatcher.BeginInvoke(() =>
        {
            var auswahlBetroffen = false;
            foreach (var entry in entries)
            {
                var run = Aufnehmen(entry, sortieren: false);
                if (run is not null && run == SelectedRun)
                {
                    auswahlBetroffen = true;
                }
            }
            SortRuns();
            // Assigning a first selection already rebuilds through OnSelectedRunChanged, so the
            // explicit rebuild is only needed when the existing selection got new rows.
            if (SelectedRun is null)
            {
                SelectedRun = Runs.FirstOrDefault();
            }
            else if (auswahlBetroffen)
            {
                RebuildVisible();
            }
            UpdateHeadline();
        });
    }

    /// <summary>Einträge dieses Laufs als Reihe (kommt nach → unten).</summary>
    private AgentStreamRunViewModel? Aufnehmen(AgentStreamEvent entry, bool sortieren)
    {
        // The run key falls back from RunId to TaskId to Source plus "-frei"; e.g. blank RunId and
        // TaskId with Source "x" give the key "x-frei".
        var runId = string.IsNullOrWhiteSpace(entry.RunId)
            ? string.IsNullOrWhiteSpace(entry.TaskId) ? entry.Source + "-frei" : entry.TaskId
            : entry.RunId;
        if (!_runsById.TryGetValue(runId, out var run))
        {
            run = new AgentStreamRunViewModel(runId, entry.Source, entry.TaskId);
            _runsById[runId] = run;
            Runs.Add(run);
        }
        run.Add(new AgentStreamEntryViewModel(entry));
        if (run.Entries.Count > MaxEntriesJeLauf)
        {
            // After trimming, EntryCount is set to the remaining count and the run is told to
            // refresh its state.
            run.Entries.RemoveRange(0, run.Entries.Count - MaxEntriesJeLauf);
            run.EntryCount = run.Entries.Count;
            run.NotifyStateChanged();
        }
        if (sortieren)
        {
            SortRuns();
        }
        return run;
    }

    /// <summary>Zuletzt aktive Läufe nach oben.</summary>
    private void SortRuns()
    {
        // Only runs out of place are moved, which limits change notifications; OrderByDescending
        // is stable, so runs with equal activity keep their current order.
        var sortiert = Runs.OrderByDescending(r => r.LastActivityUtc).ToList();
        for (var i = 0; i < sortiert.Count; i++)
        {
            var index = Runs.IndexOf(sortiert[i]);
            if (index != i)
            {
                Runs.Move(index, i);
            }
        }
    }

    private void RebuildVisible()
    {
        VisibleEntries.Clear();
        if (SelectedRun == null)
        {
            return;
        }
        foreach (var row in SelectedRun.Entries)
        {
            // A row flagged as both kinds is hidden when either filter is off.
            if (!ShowDenken && row.IsDenken) continue;
            if (!ShowWerkzeuge && row.IsWerkzeug) continue;
            VisibleEntries.Add(row);
        }
    }

    private void UpdateHeadline()
    {
        // HatLaufendeAgenten is computed, so its change must be raised by hand.
        OnPropertyChanged(nameof(HatLaufendeAgenten));
        var laufend = Runs.Count(r => r.IsRunning);
        var fehler = Runs.Count(r => r.HasError);
        Headline = Runs.Count == 0
            ? "Noch nichts mitgeschnitten."
            : laufend > 0
                ? $"{laufend} Agent(en) arbeiten gerade · {Runs.Count} Läufe insgesamt"
                : $"Keiner arbeitet gerade · {Runs.Count} Läufe im Verlauf";
        Hinweis = fehler > 0 ? $"{fehler} Lauf/Läufe mit Fehlern" : "";
    }

    [RelayCommand]
    private void SelectRun(AgentStreamRunViewModel? run)
    {
        if (run != null)
        {
            SelectedRun = run;
        }
    }

    [RelayCommand]
    private void CopyRun()
    {
        if (SelectedRun == null)
        {
            return;
        }
        var text = string.Join(Environment.NewLine, SelectedRun.Entries.Select(e =>
            $"[{e.TimeDisplay}] {e.KindLabel}: {e.Text}{(e.HasDetail ? " · " + e.Detail : "")}"));
        ClipboardHelper.TrySetText(text, 6);
    }

    [RelayCommand]
    private void ClearStream()
    {
        // Clearing the selection rebuilds the visible rows, which then stay empty.
        AgentStreamService.Clear();
        _runsById.Clear();
        Runs.Clear();
        VisibleEntries.Clear();
        SelectedRun = null;
        UpdateHeadline();
    }

    [RelayCommand]
    private void OpenStreamFolder()
    {
        try
        {
            // Shell execution lets the system open the folder; any failure is logged instead of
            // thrown.
            Process.Start(new ProcessStartInfo
            {
                FileName = AgentStreamService.StreamFolder,
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            AppDiagnostics.Log("STREAM", "Ordner öffnen fehlgeschlagen: " + ex.Message);
        }
    }

    partial void OnSelectedRunChanged(AgentStreamRunViewModel? value) => RebuildVisible();

    partial void OnShowDenkenChanged(bool value) => RebuildVisible();

    partial void OnShowWerkzeugeChanged(bool value) => RebuildVisible();
}
