using System.Diagnostics;
using System.Net.Http;
using System.Text;

namespace GalriVo.Services;

/// <summary>The connection block of the bug report: API settings and the PC's addresses, never the token.</summary>
public static class PcConnectionDiagnostics
{
    public static string BuildSnapshot()
    {
        var sb = new StringBuilder();
        sb.AppendLine("VERBINDUNG (PC)");
        sb.AppendLine(new string('-', 40));
        var settings = BoardApiSettingsStore.Load();
        sb.AppendLine($"API eingestellt:  {(settings.Enabled ? "an" : "aus")} · Port {settings.Port} · {(settings.ListenAllInterfaces ? "alle Netze" : "nur localhost")}");
        sb.AppendLine($"API-Token:        {(string.IsNullOrWhiteSpace(settings.ApiToken) ? "fehlt" : "gesetzt")}");
        var host = BoardApiHost.Instance;
        sb.AppendLine($"API-Host:         {(host.IsRunning ? "läuft" : "aus")} · {host.StatusMessage}");
        sb.AppendLine($"Tailscale-IP:     {RemoteNetworkService.GetTailscaleIPv4() ?? "—"}");
        sb.AppendLine($"LAN-IP:           {RemoteNetworkService.GetLanIPv4() ?? "—"}");
        return sb.ToString();
    }

    /// <summary>Requests /api/health on this PC's local, Tailscale and LAN address and reports each answer.</summary>
    public static async Task<string> RunConnectionTestsAsync()
    {
        var host = BoardApiHost.Instance;
        var port = host.IsRunning ? host.Port : BoardApiSettingsStore.Load().Port;
        var targets = new (string Label, string? Address)[]
        {
            ("Lokal", "localhost"),
            ("Tailscale", RemoteNetworkService.GetTailscaleIPv4()),
            ("LAN", RemoteNetworkService.GetLanIPv4())
        };

        var sb = new StringBuilder();
        sb.AppendLine("VERBINDUNGSTEST");
        sb.AppendLine(new string('-', 40));
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
        foreach (var (label, address) in targets)
        {
            if (address is null)
            {
                sb.AppendLine($"{label,-10} — keine Adresse");
                continue;
            }

            var url = $"http://{address}:{port}/api/health";
            var watch = Stopwatch.StartNew();
            try
            {
                using var response = await client.GetAsync(url);
                sb.AppendLine(response.IsSuccessStatusCode
                    ? $"{label,-10} {url} → erreichbar (HTTP {(int)response.StatusCode}, {watch.ElapsedMilliseconds} ms)"
                    : $"{label,-10} {url} → Fehler HTTP {(int)response.StatusCode}");
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                sb.AppendLine($"{label,-10} {url} → nicht erreichbar ({ex.Message})");
            }
        }

        return sb.ToString();
    }
}
