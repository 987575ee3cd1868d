/*
 * Shows a diagnostic bug report built from a caller-supplied context and report formatter, and
 * lets the user copy it, save it, mail it or open the export folder. Each refresh takes a fresh
 * context from the factory and adds the user's note and the latest connection test result.
 * Connection tests can run once automatically after the window loads, or again from the button.
 * The finished report is auto-saved after each run. Log events re-render the report after a short
 * debounce, but not while tests run. The status line is rebuilt from live API, network and login
 * state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using GalriVo.Services;

namespace GalriVo.Views;

public partial class DiagnosticsWindow : Window
{
    /// <summary>
    /// Called on every refresh, so each report reflects state at that moment rather than when the
    /// window opened.
    /// </summary>
    private readonly Func<DiagnosticsContext> _contextFactory;
    private readonly Func<DiagnosticsContext, string> _reportFactory;
    private readonly Action? _onOpenActivityLog;
    /// <summary>
    /// Null until the first test run finishes; from then on every rebuilt report includes it.
    /// </summary>
    private string? _connectionTestReport;
    /// <summary>
    /// Shared with OnLogAppended: while set, log events do not rewrite the report, because
    /// RunTestsAsync refreshes it itself once the tests finish.
    /// </summary>
    private bool _testsRunning;
    /// <summary>
    /// Keeps the automatic test run to a single run even if Loaded is raised more than once.
    /// </summary>
    private bool _autoRunDone;
    /// <summary>
    /// Created on the first log event and reused afterwards.
    /// </summary>
    private DispatcherTimer? _reportDebounceTimer;

    public string BugReportDirectory { get; }

    public DiagnosticsWindow(
        Func<DiagnosticsContext> contextFactory,
        Func<DiagnosticsContext, string> reportFactory,
        bool runTestsOnOpen = true,
        Action? onOpenActivityLog = null)
    {
        _contextFactory = contextFactory;
        _reportFactory = reportFactory;
        _onOpenActivityLog = onOpenActivityLog;
        BugReportDirectory = AppDiagnostics.BugReportExportDirectory;
        InitializeComponent();
        // The activity log button only makes sense when a callback was supplied.
        BtnActivityLog.Visibility = _onOpenActivityLog != null ? Visibility.Visible : Visibility.Collapsed;

        Loaded += async (_, _) =>
        {
            // The report is shown first so the window has content while the tests are still
            // running.
            RefreshReport();
            if (runTestsOnOpen && !_autoRunDone)
            {
                _autoRunDone = true;
                await RunTestsAsync();
            }
        };

        // The event is static, so the Closed handler must unsubscribe; otherwise a closed window
        // would keep receiving events and stay referenced.
        AppDiagnostics.LogAppended += OnLogAppended;
        Closed += (_, _) => AppDiagnostics.LogAppended -= OnLogAppended;
    }

    private void OnLogAppended()
    {
        // Ignores events before the window has loaded and during a test run.
        if (!IsLoaded || _testsRunning)
            return;

        // Debounce: each event restarts a 750 ms timer, so a burst of events causes one refresh.
        // For example, events at 0, 300 and 600 ms give a single refresh at about 1350 ms.
        if (_reportDebounceTimer == null)
        {
            _reportDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(750) };
            _reportDebounceTimer.Tick += (_, _) =>
            {
                // Stopping here makes the timer fire once per burst instead of every 750 ms.
                _reportDebounceTimer.Stop();
                RefreshReport();
            };
        }
        _reportDebounceTimer.Stop();
        _reportDebounceTimer.Start();
    }

    private DiagnosticsContext BuildContext()
    {
        // A non-destructive copy of the factory's context with the user's note and the test result
        // replaced; the factory's value is not changed.
        return _contextFactory() with
        {
            UserNote = NoteBox.Text,
            ConnectionTestReport = _connectionTestReport
        };
    }

    private void RefreshReport()
    {
        UpdateStatusLine();
        var context = BuildContext();
        ReportBox.Text = _reportFactory(context);
        // Moves the caret and scroll position to the end so the newest lines are visible.
        ReportBox.CaretIndex = ReportBox.Text.Length;
        ReportBox.ScrollToEnd();
    }

    private void UpdateStatusLine()
    {
        var api = BoardApiHost.Instance;
        // A dash stands in for the address when none is found.
        var ip = RemoteNetworkService.GetTailscaleIPv4() ?? "—";
        var loggedIn = CursorLauncher.IsAgentCliLoggedIn();
        StatusLine.Text =
            $"API: {(api.IsRunning ? "OK" : "AUS")} · Port {api.Port} · Tailscale {ip} · Agent CLI {(loggedIn ? "eingeloggt" : "nicht eingeloggt")}" +
            (_testsRunning ? " · Diagnose läuft…" : "");
    }

    private async void BtnRunTests_Click(object sender, RoutedEventArgs e) =>
        await RunTestsAsync();

    /// <summary>
    /// The flag guards against overlapping runs from the auto-run and the button. The finally block
    /// re-enables the button and clears the status marker even when a test throws, then adds the
    /// saved-file notice to the rebuilt status line.
    /// </summary>
    private async Task RunTestsAsync()
    {
        if (_testsRunning)
            return;

        _testsRunning = true;
        BtnRunTests.IsEnabled = false;
        UpdateStatusLine();
        var savedNotice = "";

        try
        {
            AppDiagnostics.Log("UI", "Diagnose gestartet (Bugreport-Fenster)");
            // The report is only rebuilt after the awaited tests complete, so it contains their
            // result.
            _connectionTestReport = await PcConnectionDiagnostics.RunConnectionTestsAsync();
            RefreshReport();

            // Auto-saves the refreshed text. If saving throws, savedNotice stays empty and no file
            // name is shown.
            var autoSaved = AppDiagnostics.SaveReport(ReportBox.Text);
            savedNotice = $" · Gespeichert: {Path.GetFileName(autoSaved)}";
        }
        catch (Exception ex)
        {
            AppDiagnostics.LogException("UI", ex, "Diagnose");
            MessageBox.Show(this, ex.Message, "Diagnose", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _testsRunning = false;
            BtnRunTests.IsEnabled = true;
            UpdateStatusLine();
            StatusLine.Text += savedNotice;
        }
    }

    private void BtnRefresh_Click(object sender, RoutedEventArgs e)
    {
        AppDiagnostics.Log("UI", "Diagnose manuell aktualisiert");
        RefreshReport();
    }

    private void BtnCopy_Click(object sender, RoutedEventArgs e)
    {
        // When the clipboard cannot be set, the user gets a warning pointing to saving instead,
        // and no success message or log entry is produced.
        if (!ClipboardHelper.TrySetText(ReportBox.Text))
        {
            MessageBox.Show(
                this,
                "Zwischenablage ist gerade belegt. Bitte erneut versuchen oder „Speichern…“ nutzen.",
                "Kopieren",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        AppDiagnostics.Log("UI", "Diagnose in Zwischenablage kopiert");
        MessageBox.Show(this, "Bugreport wurde in die Zwischenablage kopiert.", "Kopiert", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void BtnShare_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Saving first means the file exists even if no mail handler opens. The path is only
            // written to the log.
            var savedPath = AppDiagnostics.SaveReport(ReportBox.Text);
            var subject = Uri.EscapeDataString("LorbeRo Agent Board Bugreport");
            // Only the first 2000 characters go into the mail body; for example, a 5000-character
            // report is cut to 2000. Escaping happens after the cut, so the encoded length can be
            // larger.
            var body = Uri.EscapeDataString(
                "Bugreport siehe Anhang oder Text unten einfügen.\n\n" +
                ReportBox.Text[..Math.Min(ReportBox.Text.Length, 2000)]);
            // Shell execution passes the mailto link to whatever mail handler is registered.
            Process.Start(new ProcessStartInfo
            {
                FileName = $"mailto:?subject={subject}&body={body}",
                UseShellExecute = true
            });
            AppDiagnostics.Log("UI", $"Bugreport-Teilen (E-Mail) geöffnet: {savedPath}");
        }
        catch (Exception ex)
        {
            AppDiagnostics.LogException("UI", ex, "Bugreport teilen");
            // Any failure, including a failed save, falls back to opening the export folder before
            // the message box.
            BtnOpenFolder_Click(sender, e);
            MessageBox.Show(this,
                "E-Mail konnte nicht geöffnet werden. Der Bericht liegt im BugReports-Ordner.",
                "Teilen",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    private void BtnOpenActivityLog_Click(object sender, RoutedEventArgs e)
    {
        AppDiagnostics.Log("UI", "Aktivitätsprotokoll aus Diagnose geöffnet");
        // The button is hidden when there is no callback; the null check still covers a null
        // callback.
        _onOpenActivityLog?.Invoke();
    }

    private void BtnOpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // The directory must exist before the shell is asked to open it.
        AppDiagnostics.EnsureBugReportDirectory();
        Process.Start(new ProcessStartInfo
        {
            FileName = AppDiagnostics.BugReportExportDirectory,
            UseShellExecute = true
        });
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        AppDiagnostics.EnsureBugReportDirectory();
        var defaultPath = AppDiagnostics.GetDefaultBugReportSavePath();
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Bugreport speichern",
            Filter = "Textdatei (*.txt)|*.txt|Logdatei (*.log)|*.log",
            FileName = Path.GetFileName(defaultPath),
            InitialDirectory = AppDiagnostics.BugReportExportDirectory
        };
        // ShowDialog returns a nullable bool; cancelling or closing gives false or null, and
        // nothing is written.
        if (dialog.ShowDialog(this) != true)
            return;

        try
        {
            // Creates the chosen folder in case the typed path points to a directory that does not
            // exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(dialog.FileName)!);
            File.WriteAllText(dialog.FileName, ReportBox.Text);
            AppDiagnostics.Log("UI", $"Bugreport gespeichert: {dialog.FileName}");
            MessageBox.Show(this, $"Datei gespeichert:\n{dialog.FileName}", "Gespeichert", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            AppDiagnostics.LogException("UI", ex, "Bugreport speichern fehlgeschlagen");
            MessageBox.Show(this, ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
