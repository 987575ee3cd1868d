/*
 * Displays the admin password stored on this PC, lets the user reveal it, copy it to the clipboard
 * or open the admin page in the browser, and sets a new password on the server. The displayed
 * value comes from `PasswortTresor.Lesen` and is cached in `_aktuellesPasswort`. Every successful
 * save is followed by `LadeGespeichertesPasswort`, which refreshes that cache and the display.
 * While a server change runs, `SetzeNeuesPasswortBusy` disables retrieval of the old password.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace ShopAdminZugang;

public partial class MainWindow : Window
{
    const string AdminUrl = "https://garvevik.example/shop/admin/";

    /// <summary>
    /// Reset to false on every reload, so a freshly loaded password always starts masked.
    /// </summary>
    bool _passwortSichtbar;
    /// <summary>
    /// Null or empty means nothing is stored; this gates the copy and show buttons.
    /// </summary>
    string? _aktuellesPasswort;
    /// <summary>
    /// Holds the exact text that was copied, so the timer clears the clipboard only if it still
    /// holds that text.
    /// </summary>
    string? _zuletztKopiert;
    /// <summary>
    /// Only one timer exists at a time: copying again at t=20 stops the first timer, so the clear
    /// happens at t=50 instead of t=30.
    /// </summary>
    DispatcherTimer? _clipboardTimer;

    public MainWindow()
    {
        InitializeComponent();
        // Reading waits for Loaded so the named controls exist before they are filled.
        Loaded += (_, _) => LadeGespeichertesPasswort();
    }

    void LadeGespeichertesPasswort()
    {
        _aktuellesPasswort = PasswortTresor.Lesen();
        _passwortSichtbar = false;

        if (!string.IsNullOrEmpty(_aktuellesPasswort))
        {
            GespeichertMitPasswortPanel.Visibility = Visibility.Visible;
            GespeichertOhnePasswortPanel.Visibility = Visibility.Collapsed;
            // Both controls get the value, so showing and hiding it only swaps visibility.
            GespeichertPasswordBox.Password = _aktuellesPasswort;
            GespeichertTextBox.Text = _aktuellesPasswort;
            GespeichertPasswordBox.Visibility = Visibility.Visible;
            GespeichertTextBox.Visibility = Visibility.Collapsed;
            AnzeigenButton.Content = "Anzeigen";
            KopierenButton.IsEnabled = true;
        }
        else
        {
            GespeichertMitPasswortPanel.Visibility = Visibility.Collapsed;
            GespeichertOhnePasswortPanel.Visibility = Visibility.Visible;
            KopierenButton.IsEnabled = false;
        }
    }

    void AnzeigenButton_Click(object sender, RoutedEventArgs e)
    {
        _passwortSichtbar = !_passwortSichtbar;

        if (_passwortSichtbar)
        {
            // Refilled from the cache on each reveal, so the text box matches the last loaded
            // value.
            GespeichertTextBox.Text = _aktuellesPasswort ?? "";
            GespeichertPasswordBox.Visibility = Visibility.Collapsed;
            GespeichertTextBox.Visibility = Visibility.Visible;
            AnzeigenButton.Content = "Verbergen";
        }
        else
        {
            GespeichertPasswordBox.Visibility = Visibility.Visible;
            GespeichertTextBox.Visibility = Visibility.Collapsed;
            AnzeigenButton.Content = "Anzeigen";
        }
    }

    void KopierenButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_aktuellesPasswort))
            return;

        Clipboard.SetText(_aktuellesPasswort);
        _zuletztKopiert = _aktuellesPasswort;
        StatusZeile.Text = "Passwort in Zwischenablage kopiert (wird nach 30 Sekunden entfernt, wenn unverändert).";

        // Ein kopiertes Passwort soll nicht dauerhaft in der Zwischenablage hängenbleiben.
        _clipboardTimer?.Stop();
        _clipboardTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _clipboardTimer.Tick += (_, _) =>
        {
            // Stopping at once makes the timer fire a single time.
            _clipboardTimer.Stop();
            if (_zuletztKopiert is null)
                return;
            try
            {
                // If the user copied something else in the meantime, the clipboard is left alone.
                if (Clipboard.ContainsText() && Clipboard.GetText() == _zuletztKopiert)
                    Clipboard.Clear();
            }
            catch
            {
                // Zwischenablage gerade anderweitig belegt — nicht kritisch.
            }

            // Clearing the field means a later tick without a new copy does nothing.
            _zuletztKopiert = null;
        };
        _clipboardTimer.Start();
    }

    void AdminSeiteOeffnen_Click(object sender, RoutedEventArgs e)
    {
        // `UseShellExecute` must be true so the URL is handed to the default browser; without it
        // the URL would be treated as an executable path.
        Process.Start(new ProcessStartInfo { FileName = AdminUrl, UseShellExecute = true });
    }

    /// <summary>
    /// Checks run in order: the two entries must match, the password needs at least 10 characters,
    /// and line breaks are rejected. For example, a matching 9-character entry stops at the length
    /// check. The user then confirms before the server is called.
    /// </summary>
    async void NeuesPasswortSetzenButton_Click(object sender, RoutedEventArgs e)
    {
        NeuesPasswortFehlerText.Visibility = Visibility.Collapsed;
        NeuesPasswortErfolgText.Visibility = Visibility.Collapsed;

        var neu = NeuesPasswortBox.Password;
        var wiederholung = NeuesPasswortWiederholungBox.Password;

        if (neu != wiederholung)
        {
            ZeigePasswortFehler("Die beiden Eingaben stimmen nicht überein.");
            return;
        }

        if (neu.Length < 10)
        {
            ZeigePasswortFehler("Das Passwort muss mindestens 10 Zeichen lang sein.");
            return;
        }

        if (neu.Contains('\n') || neu.Contains('\r'))
        {
            ZeigePasswortFehler("Das Passwort darf keine Zeilenumbrüche enthalten.");
            return;
        }

        var result = MessageBox.Show(
            this,
            "Das alte Passwort gilt danach nicht mehr. Fortfahren?",
            "Neues Passwort setzen",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes)
            return;

        SetzeNeuesPasswortBusy(true);
        try
        {
            (bool ok, string fehler) antwort;
            try
            {
                // Any exception becomes (false, "unerwartet"), so nothing escapes this async void
                // handler.
                antwort = await ServerPasswort.SetzenAsync(neu, CancellationToken.None);
            }
            catch (Exception)
            {
                antwort = (false, "unerwartet");
            }
            var (ok, fehler) = antwort;

            if (!ok)
            {
                // Only the timeout case stores the password despite the failure; errors while
                // storing it are ignored.
                if (fehler == "zeitlimit")
                {
                    // Im Zweifel das eingetippte Passwort sichern — es könnte trotz
                    // Zeitüberschreitung bereits am Server angelegt sein.
                    try { PasswortTresor.Speichern(neu); LadeGespeichertesPasswort(); }
                    catch (Exception) { }
                }

                // The error code is turned into the displayed message.
                ZeigePasswortFehler(ServerPasswort.Meldung(fehler));
                return;
            }

            try
            {
                // If storing fails, the fields are left filled so the user can still read the new
                // password.
                PasswortTresor.Speichern(neu);
            }
            catch (Exception)
            {
                ZeigePasswortFehler("Das neue Passwort gilt auf dem Server, konnte aber auf diesem PC nicht gespeichert werden. Bitte jetzt notieren (es steht noch in den Feldern oben).");
                return;
            }

            NeuesPasswortBox.Clear();
            NeuesPasswortWiederholungBox.Clear();
            NeuesPasswortErfolgText.Text = "Fertig. Das neue Passwort gilt ab sofort und ist auf diesem PC gespeichert.";
            NeuesPasswortErfolgText.Visibility = Visibility.Visible;
            // Reloading before `finally` lets `SetzeNeuesPasswortBusy(false)` see the new cached
            // value when it re-enables the buttons.
            LadeGespeichertesPasswort();
        }
        finally
        {
            // Runs on every exit after the confirmation, including the early returns on error.
            SetzeNeuesPasswortBusy(false);
        }
    }

    void ZeigePasswortFehler(string text)
    {
        NeuesPasswortFehlerText.Text = text;
        NeuesPasswortFehlerText.Visibility = Visibility.Visible;
    }

    void SetzeNeuesPasswortBusy(bool busy)
    {
        NeuesPasswortSetzenButton.IsEnabled = !busy;
        // Vorhandenes Passwort nur abrufbar, solange nichts läuft.
        KopierenButton.IsEnabled = !busy && !string.IsNullOrEmpty(_aktuellesPasswort);
        AnzeigenButton.IsEnabled = !busy && !string.IsNullOrEmpty(_aktuellesPasswort);
        NeuesPasswortLaufText.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        // The wait cursor is shown only while busy.
        Cursor = busy ? Cursors.Wait : Cursors.Arrow;
    }
}
