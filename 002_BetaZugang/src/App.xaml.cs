using System.Linq;
using System.Windows;

namespace BetaZugang;

/// <summary>
/// Einstiegspunkt der Beta-Zugangs-Anwendung.
///
/// Ohne besondere Argumente startet das normale Hauptfenster (WPF-Standardverhalten ueber
/// <c>StartupUri</c> in App.xaml). Mit dem Argument <c>--selbsttest</c> wird stattdessen
/// die Passwort-Selbstpruefung ausgefuehrt und die Anwendung beendet; so laesst sich die
/// Generator-Logik ohne GUI und ohne Schreiben verifizieren.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// The check runs before base.OnStartup, so in self-test mode the StartupUri window is never
    /// created and the process ends with the self-test's exit code (0 or 1).
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        if (e.Args.Contains("--selbsttest", StringComparer.OrdinalIgnoreCase))
        {
            int exitCode = PasswortErzeuger.SelbsttestAusfuehren();
            Shutdown(exitCode);
            return;
        }

        base.OnStartup(e);
    }
}
