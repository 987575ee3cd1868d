/*
 * Wizard window that checks step by step whether remote access to the board API on the view
 * model's port is set up. Each Refresh re-evaluates RemoteSetupService for that port, sets a
 * progress summary and rebuilds six step cards from scratch. Every card button runs its action and
 * then calls Refresh, so the displayed status always follows the latest action. The Done button
 * records completion but leaves the window open.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using GalriVo.Services;
using GalriVo.ViewModels;

namespace GalriVo.Views;

public partial class RemoteSetupWindow : Window
{
    private readonly MainViewModel _vm;
    /// <summary>
    /// Re-read from the view model on each Refresh, because actions such as applying API settings
    /// can change it.
    /// </summary>
    private int _port;

    public RemoteSetupWindow(MainViewModel vm)
    {
        _vm = vm;
        _port = vm.ApiPort;
        InitializeComponent();
        Loaded += (_, _) => Refresh();
    }

    private void Refresh()
    {
        _port = _vm.ApiPort;
        var s = RemoteSetupService.Evaluate(_port);

        SummaryText.Text = s.ReadyForBiergarten
            ? "Bereit für Remote-Zugriff (Tailscale + API)."
            : $"Fortschritt: {CountOk(s)}/6 Schritte — Details unten.";

        // Cards are rebuilt, not updated, so every Refresh rebinds each button to the freshly
        // evaluated status.
        StepsPanel.Children.Clear();

        // Done only when both the URL ACL and the firewall rule exist. The button runs the admin
        // setup script for the current port.
        AddStep(
            "1. Windows-Freigabe (Admin)",
            s.UrlAclOk && s.FirewallOk
                ? "URL-ACL und Firewall-Regel sind registriert."
                : "Einmalig als Administrator: URL-ACL + Firewall für Port " + _port + ".",
            s.UrlAclOk && s.FirewallOk,
            ("Admin-Setup starten", () => RemoteSetupService.RunAdminSetupScript(_port)));

        AddStep(
            "2. Tailscale auf dem PC",
            s.TailscaleInstalled
                ? "Installiert · IP: " + (s.TailscaleIp ?? "noch nicht verbunden")
                : "Tailscale installieren und mit demselben Account wie das Handy anmelden.",
            s.TailscaleInstalled && !string.IsNullOrWhiteSpace(s.TailscaleIp),
            ("Windows-Download", RemoteSetupService.OpenTailscaleDownload));

        AddStep(
            "3. Board-API aktiv",
            s.ApiRunning
                ? BoardApiHost.Instance.StatusMessage
                : "In der Sidebar „API aktiv“ ankreuzen und „Übernehmen“.",
            s.ApiRunning,
            ("API aktivieren", () =>
            {
                // Turns the API on, listening on all interfaces, applies the settings through the
                // view model's command, then re-evaluates.
                _vm.ApiEnabled = true;
                _vm.ApiListenAllInterfaces = true;
                _vm.ApplyApiSettingsCommand.Execute(null);
                Refresh();
            }));

        AddStep(
            "4. PWA-Konfiguration (lokal)",
            s.PwaConfigExists
                ? "config.auto.json wurde erzeugt (für /mobile/ auf dem PC)."
                : "Wird beim „Übernehmen“ der API-Einstellungen automatisch geschrieben.",
            s.PwaConfigExists,
            ("Config neu schreiben", () =>
            {
                // Rewrites the PWA config from the stored API settings rather than from unsaved
                // view model values.
                RemoteSetupService.WritePwaAutoConfig(BoardApiSettingsStore.Load());
                Refresh();
            }));

        // Captured by the copy action below, so that button copies the URL evaluated in this
        // Refresh.
        var mobileUrl = s.MobilePwaUrl;
        AddStep(
            "5. PWA testen (PC oder Hostinger)",
            !string.IsNullOrWhiteSpace(mobileUrl)
                ? "Lokal: " + mobileUrl
                : $"Nach API-Start: http://<Tailscale-IP>:{_port}/mobile/",
            s.ApiRunning && !string.IsNullOrWhiteSpace(mobileUrl),
            ("URL kopieren", () =>
            {
                // An empty URL does nothing. A warning appears only when writing to the clipboard
                // fails.
                if (!string.IsNullOrWhiteSpace(mobileUrl)
                    && !ClipboardHelper.TrySetText(mobileUrl))
                {
                    MessageBox.Show(this, "Zwischenablage belegt.", "URL kopieren",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }),
            ("Hostinger-ZIP erstellen", () =>
            {
                var zip = RemoteSetupService.BuildHostingerPackage();
                MessageBox.Show(this,
                    $"Paket erstellt:\n{zip}\n\nSiehe mobile-pwa\\HOSTINGER.txt",
                    "Hostinger", MessageBoxButton.OK, MessageBoxImage.Information);
                Refresh();
            }),
            ("ZIP-Ordner öffnen", () =>
            {
                var dir = Path.Combine(RemoteSetupService.MobilePwaDirectory, "deploy");
                // Created first so the shell open below always targets an existing folder.
                Directory.CreateDirectory(dir);
                // UseShellExecute lets the shell open the folder in the file explorer.
                Process.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true });
            }));

        AddStep(
            "6. Tailscale auf dem Handy",
            "Gleicher Tailscale-Account wie der PC. Dann PWA öffnen und API-URL + Token eintragen (oder /mobile/ vom PC).",
            false,
            ("Android-Download", RemoteSetupService.OpenTailscaleAndroidDownload));
    }

    /// <summary>
    /// Counts six conditions. The first four match the done flags of cards 1–4. The fifth needs
    /// only a mobile URL, and the sixth is the overall ReadyForBiergarten flag.
    /// </summary>
    private static int CountOk(RemoteSetupStatus s)
    {
        var n = 0;
        if (s.UrlAclOk && s.FirewallOk) n++;
        if (s.TailscaleInstalled && !string.IsNullOrWhiteSpace(s.TailscaleIp)) n++;
        if (s.ApiRunning) n++;
        if (s.PwaConfigExists) n++;
        if (!string.IsNullOrWhiteSpace(s.MobilePwaUrl)) n++;
        if (s.ReadyForBiergarten) n++;
        return n;
    }

    private void AddStep(string title, string detail, bool ok,
        params (string label, Action action)[] actions)
    {
        var border = new System.Windows.Controls.Border
        {
            Margin = new Thickness(0, 0, 0, 10),
            Padding = new Thickness(12),
            Background = (Brush)FindResource("ElevationSurfaceBrush"),
            BorderBrush = (Brush)FindResource("BorderGlassBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4)
        };

        var grid = new System.Windows.Controls.Grid();
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(28) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var icon = new System.Windows.Controls.TextBlock
        {
            Text = ok ? "✓" : "○",
            FontSize = 16,
            Foreground = ok
                ? (Brush)FindResource("AccentPrimaryTextBrush")
                : (Brush)FindResource("TextMutedBrush"),
            VerticalAlignment = VerticalAlignment.Top
        };
        System.Windows.Controls.Grid.SetColumn(icon, 0);
        grid.Children.Add(icon);

        var body = new System.Windows.Controls.StackPanel();
        body.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = title,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("TextPrimaryBrush")
        });
        body.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = detail,
            Margin = new Thickness(0, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
            Foreground = (Brush)FindResource("TextMutedBrush")
        });

        if (actions.Length > 0)
        {
            var wrap = new System.Windows.Controls.WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            foreach (var (label, action) in actions)
            {
                var btn = new System.Windows.Controls.Button
                {
                    Content = label,
                    Margin = new Thickness(0, 0, 6, 6),
                    Padding = new Thickness(10, 4, 10, 4)
                };
                // Only the button whose label contains "API aktivieren" gets the PrimaryButton
                // style.
                if (label.Contains("API aktivieren", StringComparison.Ordinal))
                    btn.Style = (Style)FindResource("PrimaryButton");
                btn.Click += (_, _) =>
                {
                    action();
                    // Refreshing after every action reflects its effect. Actions that also call
                    // Refresh themselves rebuild the cards twice.
                    Refresh();
                };
                wrap.Children.Add(btn);
            }

            body.Children.Add(wrap);
        }

        System.Windows.Controls.Grid.SetColumn(body, 1);
        grid.Children.Add(body);
        border.Child = grid;
        StepsPanel.Children.Add(border);
    }

    private void BtnRefresh_Click(object sender, RoutedEventArgs e) => Refresh();

    private void BtnDone_Click(object sender, RoutedEventArgs e)
    {
        // Records completion and logs it; the window stays open until Close is clicked.
        RemoteSetupService.MarkWizardCompleted();
        AppDiagnostics.Log("SETUP", "Remote-Setup-Wizard abgeschlossen");
        MessageBox.Show(this,
            "Setup als erledigt gespeichert. Du findest die Einstellungen jederzeit in der Sidebar unter REMOTE / HANDY.",
            "Fertig", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
