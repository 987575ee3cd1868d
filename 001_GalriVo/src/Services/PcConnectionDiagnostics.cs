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
        sb.AppendLine($"Tailscale-IP:     {RemoteNetworkService.GetTailscaleIPv4() ?? "—"}");
        sb.AppendLine($"LAN-IP:           {RemoteNetworkService.GetLanIPv4() ?? "—"}");
        return sb.ToString();
    }
}
