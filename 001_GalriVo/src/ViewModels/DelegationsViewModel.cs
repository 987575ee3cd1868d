/*
 * Reads the progress ledger through DelegationProgressReader when constructed and then every eight
 * seconds, though the timer is not started in inspection mode. Each read runs on a thread-pool
 * task, and its snapshot is applied on the timer's dispatcher thread. StartRefresh allows only one
 * read at a time. The token source cancelled by Dispose blocks new reads and discards late
 * results. Commands either open a run's paths through the shell or pass the run and a target name
 * to the owner's navigation callback.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalriVo.Models;
using GalriVo.Services;

namespace GalriVo.ViewModels;

/// <summary>Liest den read-only Laufzettel alle acht Sekunden; liest die Quelle nie um den Preis der UI.</summary>
public sealed partial class DelegationsViewModel : ObservableObject, IDisposable
{
    private readonly DelegationProgressReader _reader = new();
    private readonly DispatcherTimer _timer;
    private readonly CancellationTokenSource _stop = new();
    private Task? _refresh;
    private readonly Action<DelegationProgress, string> _navigate;

    /// <summary>Wird nach jedem übernommenen Auffrischungslauf auf dem UI-Thread ausgelöst.</summary>
    public event Action? RunsRefreshed;

    public ObservableCollection<DelegationProgress> Runs { get; } = [];
    public ObservableCollection<DelegationProgress> UnidentifiedRuns { get; } = [];
    public ObservableCollection<DelegationEvent> Events { get; } = [];
    [ObservableProperty] private string _selectedRunId = "";
    [ObservableProperty] private string _summary = "Laufzettel wird gelesen…";
    [ObservableProperty] private string _errors = "";
    [ObservableProperty] private bool _isEmpty;
    [ObservableProperty] private bool _hasNoEvents;
    [ObservableProperty] private string _unidentifiedSummary = "";

    public DelegationsViewModel(Action<DelegationProgress, string> navigate)
    {
        _navigate = navigate;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
        _timer.Tick += (_, _) => StartRefresh();
        if (!InspectionMode.Enabled) _timer.Start();
        StartRefresh();
    }

    public Task CurrentRefresh { get { return _refresh ?? Task.CompletedTask; } }

    /// <summary>
    /// The refresh is skipped after Dispose or while an earlier read is still running, so the
    /// constructor, Tick and the Refresh command never overlap. A skipped request is dropped, not
    /// queued.
    /// </summary>
    private void StartRefresh() { if (_stop.IsCancellationRequested || _refresh is { IsCompleted: false }) return; _refresh = RefreshAsync(); }
    private async Task RefreshAsync()
    {
        try
        {
            // Only in inspection mode can an environment variable point the reader at another
            // ledger; otherwise the reader receives null.
            var ledgerOverride = InspectionMode.Enabled ? Environment.GetEnvironmentVariable("LORBERO_INSPECTION_LEDGER") : null;
            var snapshot = await Task.Run(
                () => _reader.Read(ledgerOverride, cancellationToken: _stop.Token),
                _stop.Token);
            // Dispose may run while the worker is reading; this check and the one in ApplySnapshot
            // keep a late snapshot away from the collections.
            if (_stop.IsCancellationRequested) return;
            await _timer.Dispatcher.InvokeAsync(() => ApplySnapshot(snapshot));
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            // A failed read only sets Errors, so Runs, Events and Summary keep the previous
            // snapshot.
            if (!_stop.IsCancellationRequested)
                await _timer.Dispatcher.InvokeAsync(() => Errors = "Lesen fehlgeschlagen; letzter Stand bleibt sichtbar: " + exception.Message);
        }
    }

    private void ApplySnapshot(DelegationSnapshot snapshot)
    {
        if (_stop.IsCancellationRequested) return;
        // The collections are rebuilt from scratch on every snapshot, and each run is placed in
        // exactly one of the two lists according to IsIdentified.
        Runs.Clear(); UnidentifiedRuns.Clear();
        foreach (var run in snapshot.Runs)
            if (run.IsIdentified) Runs.Add(run);
            else UnidentifiedRuns.Add(run);
        Events.Clear();
        foreach (var ev in snapshot.TodayEvents) Events.Add(ev);
        // All counts except the unidentified one come from Runs only. A run counts as ended today
        // when it is not orphaned and EndTime's date equals today's local date; a null EndTime
        // never matches.
        Summary = $"{Runs.Count(r => r.IsOpen)} offen · {Runs.Count(r => !r.IsOrphaned && r.EndTime?.Date == DateTime.Today)} heute beendet · {Runs.Count(r => r.IsOrphaned)} verwaist (kein ENDE) · {snapshot.UnreadableLines} unlesbare Zeilen · {UnidentifiedRuns.Count} nicht zuordenbar · Stand {DateTime.Now:HH:mm:ss} · alle 8 Sekunden";
        UnidentifiedSummary = $"Weitere · {UnidentifiedRuns.Count} START-Zeilen ohne zuordenbaren Arbeitsort";
        // Replaces any earlier message, including an open-path error, with this snapshot's errors.
        Errors = string.Join(Environment.NewLine, snapshot.Errors);
        IsEmpty = Runs.Count == 0; HasNoEvents = Events.Count == 0;
        RunsRefreshed?.Invoke();
    }

    [RelayCommand] private void Refresh() => StartRefresh();

    [RelayCommand] private void OpenWorktree(DelegationProgress run) => OpenPath(run.Worktree);
    [RelayCommand] private void OpenLog(DelegationProgress run) => OpenPath(run.LogPath);
    [RelayCommand] private void OpenProtocols(DelegationProgress run) => OpenPath(run.ProtocolFolder);
    [RelayCommand] private void OpenProject(DelegationProgress run) => _navigate(run, "Projekt");
    [RelayCommand] private void OpenTranscript(DelegationProgress run) => _navigate(run, "Mitschnitt");
    [RelayCommand] private void OpenLedger() => OpenPath(DelegationProgressReader.DefaultLedgerPath);

    private void OpenPath(string? path)
    {
        // In inspection mode nothing is opened and no error is shown.
        if (InspectionMode.Enabled)
        {
            return;
        }
        // The shell is used only for an existing file or directory; anything else puts the path
        // into Errors.
        if (string.IsNullOrWhiteSpace(path) || (!File.Exists(path) && !Directory.Exists(path)))
        { Errors = "Pfad ist unbekannt oder nicht mehr vorhanden: " + path; return; }
        try { Process.Start(new ProcessStartInfo(path!) { UseShellExecute = true }); }
        catch (Exception exception) { Errors = "Öffnen fehlgeschlagen: " + exception.Message; }
    }

    /// <summary>
    /// Stops polling and cancels the shared token, which ends a running read and makes every later
    /// StartRefresh return at once.
    /// </summary>
    public void Dispose() { _timer.Stop(); _stop.Cancel(); }
}
