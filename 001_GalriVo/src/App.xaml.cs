/*
 * Chooses from the command-line arguments between headless jobs and the normal board window.
 * OnStartup checks in a fixed order: migration export or import, then a screenshot capture, then
 * an early return when inspection mode is already on, then logging and crash handlers. After that
 * come the console jobs --archive, --smoke-stream and --import-cursor-csv, each of which sets an
 * exit code and shuts down. If none of these apply, it builds MainWindow, whose Loaded handler
 * applies --seite= navigation and the RAG or tool smoke tests. OnExit stops the board API host and
 * logs the exit code.
 */
using System.Windows;
using System.Windows.Threading;
using GalriVo.Services;
using GalriVo.Views;

namespace GalriVo;

public partial class App : Application
{
    public App()
    {
        InitializeComponent();
        // Runs in the constructor, before OnStartup creates any window, so every window built
        // later can resolve these resources.
        BackgroundTextureFactory.RegisterApplicationResources(Resources);
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // True means the migration path has taken over and the app is shutting down. False means
        // normal startup continues, which also happens after a successful interactive import or a
        // cancelled import dialog.
        if (HandleUmzug(e.Args))
            return;

        // The text after the first '=' is the output path; Split with a limit of 2 keeps later '='
        // characters, so "--aufnahme=C:\a=b.png" yields "C:\a=b.png".
        var aufnahmeArg = e.Args.FirstOrDefault(a => a.StartsWith("--aufnahme=", StringComparison.OrdinalIgnoreCase));
        if (aufnahmeArg is not null)
        {
            InspectionMode.Enabled = true;
            // With no main window open, only CaptureAndExit's own Shutdown call ends the process;
            // its exceptions are caught inside it, so the discarded task is not awaited.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            _ = CaptureAndExit(e.Args, aufnahmeArg.Split('=', 2)[1]);
            return;
        }
        // When inspection mode was switched on elsewhere, startup stops here: no logging, crash
        // handlers or main window.
        if (InspectionMode.Enabled)
            return;

        AppDiagnostics.EnsureBugReportDirectory();
        AppDiagnostics.Log("START", $"Agent Board gestartet · EXE={Environment.ProcessPath ?? AppContext.BaseDirectory}");
        AppDiagnostics.Log("INIT", "BugReports: " + AppDiagnostics.BugReportExportDirectory);
        AppDiagnostics.Log("INIT", $"Board-Root: {BoardStore.BoardRoot}");

        // Every dispatcher exception is logged, but only the one recoverable kind is marked
        // handled; all others still terminate the app. The domain handler only logs.
        DispatcherUnhandledException += (_, args) =>
        {
            AppDiagnostics.LogException("UI-CRASH", args.Exception, "DispatcherUnhandledException");
            args.Handled = IsRecoverableUiException(args.Exception);
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex)
                AppDiagnostics.LogException("DOMAIN-CRASH", ex, "UnhandledException");
        };
        base.OnStartup(e);

        if (e.Args.Contains("--archive", StringComparer.OrdinalIgnoreCase))
        {
            // The default is 14 days; a --days= value that int.TryParse rejects keeps it, e.g.
            // "--days=abc" gives 14 and "--days=30" gives 30.
            var days = 14;
            var daysArg = e.Args.FirstOrDefault(a => a.StartsWith("--days=", StringComparison.OrdinalIgnoreCase));
            if (daysArg is not null && int.TryParse(daysArg.Split('=', 2)[1], out var parsed))
                days = parsed;
            try
            {
                var moved = BoardStore.ArchiveOldDoneTasks(days);
                AppDiagnostics.Log("BOARD", $"Curator (--archive): {moved} Task(s) archiviert");
                Environment.ExitCode = 0;
            }
            catch (BoardStore.StorageBlockedException ex)
            {
                // A blocked store is reported on stderr and yields exit code 1, so a scheduled
                // caller can detect it.
                Console.Error.WriteLine(ex.Message);
                AppDiagnostics.LogException("BOARD", ex, "Curator (--archive): Speichern gesperrt");
                Environment.ExitCode = 1;
            }
            Shutdown(Environment.ExitCode);
            return;
        }

        if (e.Args.Contains("--smoke-stream", StringComparer.OrdinalIgnoreCase))
        {
            var schritte = AgentStreamService.LoadRecent(2, 4000);
            // A run is identified by RunId, or by TaskId when RunId is blank, compared
            // case-insensitively. For example, RunIds "a" and "A" plus one blank RunId with TaskId
            // "t1" count as 2 runs.
            var runs = schritte.Select(x => string.IsNullOrWhiteSpace(x.RunId) ? x.TaskId : x.RunId).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            var unbekannt = schritte.Count(x => x.Kind == Models.AgentStreamKinds.Roh);
            var kinds = string.Join(", ", schritte.GroupBy(x => x.Kind).Select(g => $"{g.Key}={g.Count()}"));
            Console.WriteLine($"Agenten-Mitschnitt: {schritte.Count} Schritte in {runs} Lauf/Laeufen · {kinds}");
            Console.WriteLine("Ordner: " + AgentStreamService.StreamFolder);
            // Any step of kind Roh is a raw line that was not interpreted, and it fails the check
            // with exit code 1.
            if (unbekannt > 0)
            {
                Console.Error.WriteLine($"FEHLER: {unbekannt} rohe Zeile(n) wurden nicht gedeutet.");
                Environment.ExitCode = 1;
            }
            else
                Environment.ExitCode = 0;
            Shutdown(Environment.ExitCode);
            return;
        }

        if (e.Args.Contains("--import-cursor-csv", StringComparer.OrdinalIgnoreCase))
        {
            var rag = RagAnalyticsService.BuildSummary();
            // The first RAG event time is the cutoff that splits tokens since RAG from the
            // all-time CSV totals; with forceReload false, an unchanged CSV is skipped.
            var result = CursorUsageCsvImporter.TryImportFromDownloads(null, rag.FirstRagEventUtc, forceReload: false);
            if (!string.IsNullOrEmpty(result.Error))
            {
                Console.Error.WriteLine(result.Error);
                Environment.ExitCode = 1;
            }
            else if (result.SkippedUnchanged)
            {
                Console.WriteLine("CSV unverändert — bereits importiert.");
                Environment.ExitCode = 0;
            }
            else
            {
                Console.WriteLine(
                    $"Import OK: {result.TokensSinceCutoff:N0} T seit RAG ({result.EventCountSinceCutoff} Events), " +
                    $"gesamt in CSV {result.TokensAllTime:N0} T ({result.EventCount} Events)");
                Environment.ExitCode = 0;
            }

            Shutdown(0);
            return;
        }
        // Any of these three flags opens the TokenRag tool and suppresses the setup prompt.
        var openRag = e.Args.Contains("--open-rag", StringComparer.OrdinalIgnoreCase);
        var smokeRag = e.Args.Contains("--smoke-rag", StringComparer.OrdinalIgnoreCase);
        var smokeTools = e.Args.Contains("--smoke-tools", StringComparer.OrdinalIgnoreCase);
        var seiteArg = e.Args.FirstOrDefault(a => a.StartsWith("--seite=", StringComparison.OrdinalIgnoreCase));
        var seite = seiteArg?.Split('=', 2)[1];
        MainWindow = null;
        var main = new MainWindow();
        MainWindow = main;
        main.Loaded += (_, _) =>
        {
            // Keeps the remote-setup question out of the automated RAG and tool runs.
            if (!openRag && !smokeRag && !smokeTools)
                MaybeShowRemoteSetupWizard(main);

            if (!string.IsNullOrWhiteSpace(seite)
                && main.DataContext is ViewModels.MainViewModel mvm)
            {
                // The --seite= value is first matched case-insensitively against the main nav
                // labels, then against tool and settings items that carry a WerkzeugTool; an
                // unmatched name is only logged.
                var nav = ViewModels.NavItemViewModel.All
                    .FirstOrDefault(n => n.Label.Equals(seite, StringComparison.OrdinalIgnoreCase));
                if (nav is not null)
                    mvm.SelectedNavItem = nav;
                else if ((mvm.ToolNavItems.Concat(mvm.EinstellungenNavItems))
                         .FirstOrDefault(item => item.Label.Equals(seite, StringComparison.OrdinalIgnoreCase))?.Tool is Models.WerkzeugTool namedTool)
                    mvm.OpenWerkzeugByTool(namedTool);
                else
                    AppDiagnostics.Log("START", $"Unbekannte Seite: {seite}");
            }
            if (main.DataContext is ViewModels.MainViewModel vm && (openRag || smokeRag || smokeTools))
            {
                // The settings group is expanded before TokenRag is opened.
                vm.IsEinstellungenNavExpanded = true;
                vm.OpenWerkzeugByTool(Models.WerkzeugTool.TokenRag);
                if (smokeTools)
                {
                    // Every 1.5 s the next tool opens: ticks 0 to 3 open four tools after
                    // TokenRag, and tick 4 stops the timer and exits 0, which is why the log says
                    // 5 tools.
                    var step = 0;
                    var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
                    timer.Tick += (_, _) =>
                    {
                        switch (step++)
                        {
                            case 0: vm.OpenWerkzeugByTool(Models.WerkzeugTool.YouTubeTranscript); break;
                            case 1: vm.OpenWerkzeugByTool(Models.WerkzeugTool.TextToSpeech); break;
                            case 2: vm.OpenWerkzeugByTool(Models.WerkzeugTool.HostingerDeploy); break;
                            case 3: vm.OpenWerkzeugByTool(Models.WerkzeugTool.SucheTest); break;
                            default:
                                timer.Stop();
                                AppDiagnostics.Log("SMOKE", "Werkzeuge smoke test OK (5 Tools)");
                                Shutdown(0);
                                break;
                        }
                    };
                    timer.Start();
                }
                else if (smokeRag)
                {
                // The timer stops on its first tick, so after 6 s with TokenRag open the app exits
                // 0 exactly once.
                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
                timer.Tick += (_, _) =>
                {
                    timer.Stop();
                    AppDiagnostics.Log("SMOKE", "RAG smoke test OK");
                    Shutdown(0);
                };
                timer.Start();
                }
            }

        };
        // The Loaded handler is attached before Show, so it is in place when the event fires.
        main.Show();
    }

    /// <summary>
    /// Handles --umzug-export or --umzug-import followed by a package path. It returns true when
    /// the process is shutting down and false when the main window should start, with ShutdownMode
    /// set back to OnMainWindowClose.
    /// </summary>
    private bool HandleUmzug(string[] args)
    {
        var exportIndex = Array.IndexOf(args, "--umzug-export");
        var importIndex = Array.IndexOf(args, "--umzug-import");
        if (exportIndex < 0 && importIndex < 0)
            return false;
        // Explicit shutdown keeps the process alive while the passphrase dialog or message boxes
        // are the only windows.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        var exportMode = exportIndex >= 0;
        var index = exportMode ? exportIndex : importIndex;
        var passIndex = Array.IndexOf(args, "--test-passphrase-datei");
        var testRootIndex = Array.IndexOf(args, "--umzug-test-root");
        var automatischerTest = passIndex >= 0;
        try
        {
            // Rejects the case where both flags are given, and a flag with no following path or
            // with another option after it, e.g. "--umzug-export --x".
            if (exportIndex >= 0 && importIndex >= 0
                || index + 1 >= args.Length || args[index + 1].StartsWith("--"))
                throw new ArgumentException("Bitte genau ein Umzugspaket als Dateipfad angeben.");
            // The automated path (--test-passphrase-datei plus its file) needs --umzug-test-root
            // with a directory; a test root without a passphrase file is rejected as well.
            if (automatischerTest && (passIndex + 1 >= args.Length || testRootIndex < 0 || testRootIndex + 1 >= args.Length)
                || !automatischerTest && testRootIndex >= 0)
                throw new ArgumentException("Der automatische Testweg benötigt Passphrase-Datei und einen eigenen Testdatenordner.");
            // Interactive runs refuse to continue while any other process named
            // LocalGantryAgentBoard or GalriVo exists; the current process is excluded, and each
            // Process object is disposed.
            if (!automatischerTest)
                foreach (var name in new[] { "LocalGantryAgentBoard", "GalriVo" })
                    foreach (var process in System.Diagnostics.Process.GetProcessesByName(name))
                        using (process)
                            if (process.Id != Environment.ProcessId)
                                throw new InvalidOperationException(
                                    "Bitte zuerst alle anderen Agent-Board-Fenster schließen und den Umzug erneut starten.");
            // Test mode works in board, mail and werkzeuge subfolders under the test root, using a
            // credential store that refuses writes.
            var service = automatischerTest
                ? new UmzugsPaketService(Path.Combine(args[testRootIndex + 1], "board"),
                    Path.Combine(args[testRootIndex + 1], "mail"), Path.Combine(args[testRootIndex + 1], "werkzeuge"),
                    new UmzugOhneWerkzeugZugang())
                : UmzugsPaketService.ForCurrentUser();

            string? hinweis = null;
            // Interactive runs allow up to 3 passphrase attempts; test mode allows exactly 1.
            for (var versuch = 1; versuch <= (automatischerTest ? 1 : 3); versuch++)
            {
                string passphrase;
                if (automatischerTest)
                {
                    // Trailing CR and LF are trimmed, so a file containing "geheim\r\n" yields
                    // "geheim".
                    passphrase = File.ReadAllText(args[passIndex + 1]).TrimEnd('\r', '\n');
                }
                else
                {
                    var dialog = new UmzugsPassphraseDialog(exportMode, hinweis);
                    // Parsed as (!ShowDialog()) ?? true, so both false and null count as cancel.
                    // Cancelling an export exits with 1; cancelling an import continues into
                    // normal startup.
                    if (!dialog.ShowDialog() ?? true)
                    {
                        if (exportMode)
                        {
                            Shutdown(1);
                            return true;
                        }
                        ShutdownMode = ShutdownMode.OnMainWindowClose;
                        return false;
                    }
                    passphrase = dialog.Passphrase;
                }
                try
                {
                    if (exportMode)
                    {
                        var anzahl = service.Export(args[index + 1], passphrase);
                        if (!automatischerTest)
                            MessageBox.Show($"{anzahl} Dateien wurden für den Umzug gesichert.", "Agent Board – Umzug");
                        Shutdown(0);
                        return true;
                    }
                    // In test mode a successful import exits 0 silently. Interactively it reports
                    // the file count and backup folders, then continues into normal startup.
                    var ergebnis = service.Import(args[index + 1], passphrase);
                    if (automatischerTest)
                    {
                        Shutdown(0);
                        return true;
                    }
                    MessageBox.Show($"{ergebnis.DateiAnzahl} Dateien wurden eingespielt.\n\nDer vorherige Stand liegt in:\n" +
                        string.Join("\n", ergebnis.Sicherungsordner), "Agent Board – Umzug");
                    ShutdownMode = ShutdownMode.OnMainWindowClose;
                    return false;
                }
                catch (System.Security.Cryptography.AuthenticationTagMismatchException)
                {
                    // A tag mismatch means a wrong passphrase or a damaged package, and the hint
                    // is shown in the next dialog. The third interactive failure, or the first in
                    // test mode, becomes InvalidDataException and exit code 3.
                    hinweis = "Passphrase stimmt nicht. Falls sie sicher richtig ist, ist das Paket beschädigt.";
                    if (automatischerTest || versuch == 3)
                        throw new InvalidDataException(hinweis);
                }
            }
        }
        catch (Exception ex)
        {
            // Exit code 2 marks UmzugKeineDatenException; 3 marks any other failure.
            var code = ex is UmzugKeineDatenException ? 2 : 3;
            if (!automatischerTest)
                MessageBox.Show(ex.Message, "Agent Board – Umzug", MessageBoxButton.OK, MessageBoxImage.Warning);
            Console.Error.WriteLine(ex.Message);
            Shutdown(code);
            return true;
        }
        Shutdown(3);
        return true;
    }

    /// <summary>
    /// Read always returns null and Write and Delete throw, so the test path cannot change stored
    /// tool credentials.
    /// </summary>
    private sealed class UmzugOhneWerkzeugZugang : IUmzugsZugangStore
    {
        public UmzugsZugang? Read(string target) => null;
        public void Write(string target, UmzugsZugang value)
            => throw new InvalidOperationException("Werkzeug-Zugänge sind im automatischen App-Testweg gesperrt.");
        public void Delete(string target)
            => throw new InvalidOperationException("Werkzeug-Zugänge sind im automatischen App-Testweg gesperrt.");
    }

    /// <summary>
    /// The prompt repeats on every start until the wizard is marked completed. If remote access is
    /// already ready, it is marked completed without asking; answering No marks nothing.
    /// </summary>
    private static void MaybeShowRemoteSetupWizard(MainWindow main)
    {
        if (main.DataContext is not ViewModels.MainViewModel vm)
            return;

        var state = RemoteSetupService.LoadState();
        if (state.WizardCompletedUtc.HasValue)
            return;

        var status = RemoteSetupService.Evaluate(vm.ApiPort);
        if (status.ReadyForBiergarten)
        {
            RemoteSetupService.MarkWizardCompleted();
            return;
        }

        AppDiagnostics.Log("SETUP", "Erststart — Remote-Setup-Wizard wird angeboten");
        var answer = MessageBox.Show(
            main,
            "Remote-Zugang fürs Handy ist noch nicht eingerichtet.\n\n" +
            "Setup-Assistent jetzt öffnen? (Tailscale, Firewall, PWA)",
            "Remote-Setup",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (answer == MessageBoxResult.Yes)
        {
            // Opened modeless and owned by the main window.
            var wizard = new RemoteSetupWindow(vm) { Owner = main };
            wizard.Show();
        }
    }

    /// <summary>
    /// Only a COMException with this exact HResult is marked handled; every other UI exception
    /// stays fatal after logging.
    /// </summary>
    private static bool IsRecoverableUiException(Exception ex)
    {
        return ex is System.Runtime.InteropServices.COMException && ex.HResult == unchecked((int)0x800401D0);
    }

    private async Task CaptureAndExit(string[] args, string output)
    {
        try
        {
            // Defaults: page "Laufende Aufträge" at 1580×980. --breite and --hoehe are matched
            // case-sensitively, unlike --seite, and a non-numeric size makes int.Parse throw,
            // leading to exit code 1.
            var page = args.FirstOrDefault(a => a.StartsWith("--seite=", StringComparison.OrdinalIgnoreCase))?.Split('=', 2)[1]
                ?? "Laufende Aufträge";
            var width = int.Parse(args.FirstOrDefault(a => a.StartsWith("--breite="))?.Split('=', 2)[1] ?? "1580");
            var height = int.Parse(args.FirstOrDefault(a => a.StartsWith("--hoehe="))?.Split('=', 2)[1] ?? "980");
            await ViewCaptureService.CaptureAsync(page, output, width, height);
            Shutdown(0);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.ToString());
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The board API host is stopped before the exit is logged.
        BoardApiHost.Instance.Stop();
        AppDiagnostics.Log("EXIT", $"Agent Board beendet (ExitCode={e.ApplicationExitCode})");
        base.OnExit(e);
    }
}
