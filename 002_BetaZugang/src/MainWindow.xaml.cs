using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;

namespace BetaZugang;

/// <summary>
/// Hauptfenster der Beta-Zugangs-Anwendung.
///
/// Verwaltet zwei unabhaengige Zugangsgeheimnisse: die Benutzerdaten des Beta-Ordners und
/// den gemeinsamen Beta-Zugangscode. Jedes Geheimnis hat einen eigenen Block mit eigener
/// Eingabe, eigener Sichtbar-Schaltung, eigenem Kopierschalter und eigenem Speichern-Schalter.
///
/// Beide Werte werden im Windows Credential Manager (Anmeldeinformationsverwaltung) gelesen
/// und gespeichert; der Beta-Zugangscode wird mit dem festen Benutzernamen <c>beta</c>
/// abgelegt.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Beta-Zugangsseite, wird im Standardbrowser geoeffnet.
    /// </summary>
    private const string BetaUrl = "https://garvevik.com/beta-zugang/";

    /// <summary>
    /// Fester Benutzername des Zugangscode-Eintrags; daher gibt es fuer den Zugangscode
    /// kein eigenes Benutzernamenfeld.
    /// </summary>
    private const string BetaZugangscodeBenutzername = "beta";

    /// <summary>
    /// True when the plain TextBox is showing. Only the visible control receives edits, so this
    /// flag decides which control holds the current value.
    /// </summary>
    private bool _ordnerPasswortSichtbar;

    private bool _zugangscodeSichtbar;

    // --- Zwischenablage-Aufrechterhaltung ---
    // Eine Kopie des Benutzernamens, Passworts oder Codes darf die 30 Sekunden nicht
    // ueberdauern: nach Ablauf wird die Zwischenablage nur noch geloescht, wenn sie noch
    // DIESEN Wert enthaelt (sonst bleibt fremder Inhalt unberuehrt).
    private string? _zuletztKopiert;

    /// <summary>
    /// Only one timer is live at a time. Each new copy replaces it, so only the most recent copy is
    /// cleared.
    /// </summary>
    private DispatcherTimer? _clipboardTimer;

    public MainWindow()
    {
        InitializeComponent();

        // The sliders snap to whole steps from 12 to 64, which matches PasswortErzeuger.MinLaenge
        // and MaxLaenge. Moving these bounds outside that range makes Erzeuge throw.
        OrdnerPasswortLaengeSlider.ValueChanged += (_, _) =>
            OrdnerPasswortLaengeAnzeige.Text = ((int)OrdnerPasswortLaengeSlider.Value).ToString();
        ZugangscodeLaengeSlider.ValueChanged += (_, _) =>
            ZugangscodeLaengeAnzeige.Text = ((int)ZugangscodeLaengeSlider.Value).ToString();

        // Loading waits for Loaded so the credential store is read only once the window and its
        // controls exist.
        Loaded += (_, _) => LadeGespeicherteWerte();
    }

    private void OrdnerPasswortErzeugen_Click(object sender, RoutedEventArgs e)
    {
        var wert = PasswortErzeuger.Erzeuge((int)OrdnerPasswortLaengeSlider.Value);
        ZeigeOrdnerPasswortAn(wert);
        StatusZeile.Text = "Passwort erzeugt (noch nicht gespeichert).";
    }

    private void ZugangscodeErzeugen_Click(object sender, RoutedEventArgs e)
    {
        var wert = PasswortErzeuger.Erzeuge((int)ZugangscodeLaengeSlider.Value);
        ZeigeZugangscodeAn(wert);
        StatusZeile.Text = "Zugangscode erzeugt (noch nicht gespeichert).";
    }

    /// <summary>
    /// A freshly generated value is shown in clear text right away, and both controls are filled so
    /// the next toggle starts from the same value.
    /// </summary>
    private void ZeigeOrdnerPasswortAn(string wert)
    {
        SetzeOrdnerPasswortFelder(wert);
        _ordnerPasswortSichtbar = true;
        OrdnerPasswortBox.Visibility = Visibility.Hidden;
        OrdnerPasswortTextBox.Visibility = Visibility.Visible;
        OrdnerPasswortAnzeigenButton.Content = "Verbergen";
    }

    private void ZeigeZugangscodeAn(string wert)
    {
        SetzeZugangscodeFelder(wert);
        _zugangscodeSichtbar = true;
        ZugangscodeBox.Visibility = Visibility.Hidden;
        ZugangscodeTextBox.Visibility = Visibility.Visible;
        ZugangscodeAnzeigenButton.Content = "Verbergen";
    }

    /// <summary>
    /// Liest beide getrennten Eintraege nach dem Oeffnen und zeigt sie verdeckt an. Nach dem
    /// Speichern eines Blocks wird nur dieser neu geladen, damit der andere ungespeicherte
    /// Eingaben behaelt.
    /// </summary>
    private void LadeGespeicherteWerte(bool ordnerBlock = true, bool zugangscodeBlock = true)
    {
        if (ordnerBlock)
        {
            // Beta-Ordner: Benutzername und Passwort.
            var (ordnerBenutzername, ordnerPasswort) = ZugangsTresor.Lesen(ZugangsTresor.ZielBetaOrdner);
            // A missing entry comes back as null and is shown as an empty field.
            OrdnerBenutzernameBox.Text = ordnerBenutzername ?? "";
            SetzeOrdnerPasswortFelder(ordnerPasswort ?? "");
            // After every load, including the reload after saving, a loaded block returns to the
            // hidden state whatever it showed before.
            _ordnerPasswortSichtbar = false;
            OrdnerPasswortBox.Visibility = Visibility.Visible;
            OrdnerPasswortTextBox.Visibility = Visibility.Hidden;
            OrdnerPasswortAnzeigenButton.Content = "Anzeigen";
        }

        if (zugangscodeBlock)
        {
            // Gemeinsamer Beta-Zugangscode: der Benutzername wird nicht aus dem Tresor uebernommen,
            // er ist der feste Wert BetaZugangscodeBenutzername.
            var (_, zugangscode) = ZugangsTresor.Lesen(ZugangsTresor.ZielBetaZugangscode);
            // The stored user name of this entry is ignored here, because it is always written as
            // BetaZugangscodeBenutzername.
            SetzeZugangscodeFelder(zugangscode ?? "");
            _zugangscodeSichtbar = false;
            ZugangscodeBox.Visibility = Visibility.Visible;
            ZugangscodeTextBox.Visibility = Visibility.Hidden;
            ZugangscodeAnzeigenButton.Content = "Anzeigen";
        }
    }

    private void SetzeOrdnerPasswortFelder(string wert)
    {
        OrdnerPasswortBox.Password = wert;
        OrdnerPasswortTextBox.Text = wert;
    }

    private void SetzeZugangscodeFelder(string wert)
    {
        ZugangscodeBox.Password = wert;
        ZugangscodeTextBox.Text = wert;
    }

    private void OrdnerPasswortAnzeigen_Click(object sender, RoutedEventArgs e)
    {
        _ordnerPasswortSichtbar = !_ordnerPasswortSichtbar;
        if (_ordnerPasswortSichtbar)
        {
            // The value is copied from the control being hidden into the one being shown, so edits
            // made in either view carry over.
            OrdnerPasswortTextBox.Text = OrdnerPasswortBox.Password;
            OrdnerPasswortBox.Visibility = Visibility.Hidden;
            OrdnerPasswortTextBox.Visibility = Visibility.Visible;
            OrdnerPasswortAnzeigenButton.Content = "Verbergen";
        }
        else
        {
            OrdnerPasswortBox.Password = OrdnerPasswortTextBox.Text;
            OrdnerPasswortBox.Visibility = Visibility.Visible;
            OrdnerPasswortTextBox.Visibility = Visibility.Hidden;
            OrdnerPasswortAnzeigenButton.Content = "Anzeigen";
        }
    }

    private void ZugangscodeAnzeigen_Click(object sender, RoutedEventArgs e)
    {
        _zugangscodeSichtbar = !_zugangscodeSichtbar;
        if (_zugangscodeSichtbar)
        {
            ZugangscodeTextBox.Text = ZugangscodeBox.Password;
            ZugangscodeBox.Visibility = Visibility.Hidden;
            ZugangscodeTextBox.Visibility = Visibility.Visible;
            ZugangscodeAnzeigenButton.Content = "Verbergen";
        }
        else
        {
            ZugangscodeBox.Password = ZugangscodeTextBox.Text;
            ZugangscodeBox.Visibility = Visibility.Visible;
            ZugangscodeTextBox.Visibility = Visibility.Hidden;
            ZugangscodeAnzeigenButton.Content = "Anzeigen";
        }
    }

    /// <summary>
    /// Reads whichever control is currently visible, because the hidden one may hold an older
    /// value.
    /// </summary>
    private string AktuellesOrdnerPasswort() =>
        _ordnerPasswortSichtbar ? OrdnerPasswortTextBox.Text : OrdnerPasswortBox.Password;

    private string AktuellerZugangscode() =>
        _zugangscodeSichtbar ? ZugangscodeTextBox.Text : ZugangscodeBox.Password;

    private void KopierenOrdnerBenutzername_Click(object sender, RoutedEventArgs e)
    {
        var text = OrdnerBenutzernameBox.Text;
        // An empty field copies nothing and leaves the clipboard and the timer untouched.
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        KopiereInZwischenablage(text, "Benutzername in Zwischenablage kopiert (wird nach 30 Sekunden entfernt, wenn unverändert).");
    }

    private void KopierenOrdnerPasswort_Click(object sender, RoutedEventArgs e)
    {
        var text = AktuellesOrdnerPasswort();
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        KopiereInZwischenablage(text, "Passwort in Zwischenablage kopiert (wird nach 30 Sekunden entfernt, wenn unverändert).");
    }

    private void KopierenZugangscode_Click(object sender, RoutedEventArgs e)
    {
        var text = AktuellerZugangscode();
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        KopiereInZwischenablage(text, "Zugangscode in Zwischenablage kopiert (wird nach 30 Sekunden entfernt, wenn unverändert).");
    }

    /// <summary>
    /// Kopiert einen Wert in die Zwischenablage und startet eine 30-Sekunden-Frist:
    /// nach Ablauf wird die Zwischenablage nur noch geloescht, wenn sie noch den hier
    /// kopierten Wert enthaelt; ein inzwischen von aussen geaenderter Inhalt bleibt unberuehrt.
    /// </summary>
    private void KopiereInZwischenablage(string text, string statusMeldung)
    {
        try
        {
            Clipboard.SetText(text);
        }
        catch (Exception)
        {
            // Clipboard.SetText ist best-effort: wird die Zwischenablage gerade von einem
            // anderen Programm belegt, wird keine Timerlogik gestartet und kein "kopiert"
            // suggeriert.
            StatusZeile.Text = "Kopieren ging nicht: Die Zwischenablage ist gerade belegt. Bitte noch einmal versuchen.";
            return;
        }

        _zuletztKopiert = text;
        StatusZeile.Text = statusMeldung;

        // The previous timer is stopped before it is replaced. Otherwise an older timer could fire
        // and clear a newer copy early.
        _clipboardTimer?.Stop();
        _clipboardTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _clipboardTimer.Tick += (_, _) =>
        {
            // The lambda reads the field, which at this point refers to the timer that is firing,
            // because any newer copy would have replaced and stopped the old one.
            _clipboardTimer.Stop();
            if (_zuletztKopiert is null)
            {
                return;
            }

            try
            {
                // The clipboard is cleared only if it still holds exactly the copied text.
                // Anything copied since then from another program stays.
                if (Clipboard.ContainsText() && Clipboard.GetText() == _zuletztKopiert)
                {
                    Clipboard.Clear();
                }
            }
            catch
            {
                // Zwischenablage gerade gesperrt: kein erneuter Versuch (best-effort).
            }

            // This is reset even when clearing failed, so a later tick never acts on a stale
            // value.
            _zuletztKopiert = null;
        };
        _clipboardTimer.Start();
    }

    private void OrdnerSpeichern_Click(object sender, RoutedEventArgs e)
    {
        // Only the user name is trimmed. The password is stored exactly as entered, including
        // spaces.
        var benutzername = OrdnerBenutzernameBox.Text.Trim();
        var passwort = AktuellesOrdnerPasswort();
        if (string.IsNullOrEmpty(benutzername) || string.IsNullOrEmpty(passwort))
        {
            StatusZeile.Text = "Nichts gespeichert: Benutzername und Passwort dürfen nicht leer sein.";
            return;
        }

        // Jeder Block bestaetigt bei bereits vorhandenen, abweichenden Werten separat.
        var (vorhandenerBenutzername, vorhandenesPasswort) = ZugangsTresor.Lesen(ZugangsTresor.ZielBetaOrdner);
        // Confirmation is asked only when a non-empty password is already stored and either the
        // user name or the password differs. Saving identical data, or saving when no password is
        // stored, writes without asking.
        if (!string.IsNullOrEmpty(vorhandenesPasswort) &&
            (vorhandenerBenutzername != benutzername ||
             vorhandenesPasswort != passwort))
        {
            var antwort = MessageBox.Show(
                this,
                "Es sind bereits andere Ordner-Zugangsdaten gespeichert. Überschreiben?",
                "Speichern",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (antwort != MessageBoxResult.Yes)
            {
                StatusZeile.Text = "Nichts gespeichert.";
                return;
            }
        }

        try
        {
            ZugangsTresor.Speichern(ZugangsTresor.ZielBetaOrdner, benutzername, passwort);
            StatusZeile.Text = "Ordner-Zugangsdaten gespeichert.";
            // Reloading shows what is now stored and hides the value again.
            LadeGespeicherteWerte(zugangscodeBlock: false);
        }
        catch (Exception)
        {
            // A failed write reaches this point as the InvalidOperationException thrown by
            // ZugangsTresor.Speichern. Nothing is partly written by the UI in that case.
            StatusZeile.Text = "Fehler beim Speichern der Ordner-Zugangsdaten.";
        }
    }

    private void ZugangscodeSpeichern_Click(object sender, RoutedEventArgs e)
    {
        var zugangscode = AktuellerZugangscode();
        if (string.IsNullOrEmpty(zugangscode))
        {
            StatusZeile.Text = "Nichts gespeichert: Der Zugangscode darf nicht leer sein.";
            return;
        }

        var (_, vorhandenerZugangscode) = ZugangsTresor.Lesen(ZugangsTresor.ZielBetaZugangscode);
        // This applies the same rule as the folder block, but compares only the code, because the
        // user name is fixed.
        if (!string.IsNullOrEmpty(vorhandenerZugangscode) && vorhandenerZugangscode != zugangscode)
        {
            var antwort = MessageBox.Show(
                this,
                "Es ist bereits ein anderer Zugangscode gespeichert. Überschreiben?",
                "Speichern",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (antwort != MessageBoxResult.Yes)
            {
                StatusZeile.Text = "Nichts gespeichert.";
                return;
            }
        }

        try
        {
            ZugangsTresor.Speichern(ZugangsTresor.ZielBetaZugangscode, BetaZugangscodeBenutzername, zugangscode);
            StatusZeile.Text = "Beta-Zugangscode gespeichert.";
            LadeGespeicherteWerte(ordnerBlock: false);
        }
        catch (Exception)
        {
            StatusZeile.Text = "Fehler beim Speichern des Beta-Zugangscodes.";
        }
    }

    private void BetaSeiteOeffnen_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute is needed on .NET 8 to open a URL in the default browser. Without it,
        // Process.Start tries to run the string as an executable.
        Process.Start(new ProcessStartInfo(BetaUrl) { UseShellExecute = true });
    }
}
