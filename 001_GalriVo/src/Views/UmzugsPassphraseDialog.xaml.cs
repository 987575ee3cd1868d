/*
 * Asks for the passphrase that protects a data package, either when saving it (export) or when
 * loading it. The constructor adapts the texts, button labels and the visibility of the repeat
 * field to the mode. Accept only closes with DialogResult true after the passphrase passes the
 * service's validation and, on export, matches the repeated entry.
 */
using System.Windows;
using GalriVo.Services;

namespace GalriVo.Views;

public partial class UmzugsPassphraseDialog : Window
{
    private readonly bool _export;

    public string Passphrase => PassphraseBox.Password;

    public UmzugsPassphraseDialog(bool export, string? hint = null)
    {
        InitializeComponent();
        _export = export;
        Heading.Text = export ? "Meine Daten für den Umzug sichern" : "Meine Daten einspielen";
        Explanation.Text = export
            ? "Diese Passphrase brauchen Sie auf dem anderen PC. Sie wird nirgends gespeichert. Ohne sie lassen sich die Daten nicht öffnen."
            : "Geben Sie die Passphrase ein, die Sie beim Sichern gewählt haben. Sie ist nicht das Passwort der Download-Seite. Mit „Überspringen“ starten Sie ohne dieses Paket.";
        // The confirmation field is only shown on export; on import the repeat box is hidden and
        // is never compared.
        Confirmation.Visibility = export ? Visibility.Visible : Visibility.Collapsed;
        CancelButton.Content = export ? "Abbrechen" : "Überspringen";
        AcceptButton.Content = export ? "Daten sichern" : "Daten einspielen";
        Hint.Text = hint ?? "";
        Loaded += (_, _) => PassphraseBox.Focus();
    }

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        // Validation reports problems as ArgumentException; its message goes into the hint line
        // and the dialog stays open.
        try { UmzugsPaketService.ValidatePassphrase(Passphrase); }
        catch (ArgumentException ex) { Hint.Text = ex.Message; return; }
        // On a mismatch only the repeat box is cleared and focused, so the first entry survives
        // for another try.
        if (_export && Passphrase != RepeatBox.Password) {
            Hint.Text = "Die beiden Passphrasen stimmen nicht überein.";
            RepeatBox.Clear();
            RepeatBox.Focus();
            return;
        }
        // Only reached when all checks pass; the caller then reads Passphrase from the
        // still-existing dialog.
        DialogResult = true;
    }
}
