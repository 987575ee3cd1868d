using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;

namespace GalriVo.Services;

/// <summary>What the remote setup wizard checks for the phone access.</summary>
public sealed class RemoteSetupStatus
{
    public string? TailscaleApiUrl { get; init; }
    public string? LanApiUrl { get; init; }
    public string? MobilePwaUrl { get; init; }
    public string? TailscaleIp { get; init; }
    public bool UrlAclOk { get; init; }
    public bool FirewallOk { get; init; }
    public bool TailscaleInstalled { get; init; }
    public bool ApiRunning { get; init; }
    public bool PwaConfigExists { get; init; }

    /// <summary>
    /// TailscaleInstalled can be true from the exe alone, so the IP check is what also requires
    /// Tailscale to be connected.
    /// </summary>
    public bool ReadyForBiergarten =>
        UrlAclOk && FirewallOk && TailscaleInstalled && !string.IsNullOrWhiteSpace(TailscaleIp) && ApiRunning && PwaConfigExists;
}

public sealed class RemoteSetupState
{
    public DateTime? WizardCompletedUtc { get; set; }
}

/// <summary>
/// Setup of the phone access: Windows' URL reservation and firewall (made by the admin script),
/// Tailscale, the running API and the phone page's config.
/// </summary>
public static class RemoteSetupService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static string MobilePwaDirectory => Path.Combine(AppDiagnostics.AppRootDirectory, "mobile-pwa");
    public static string PwaConfigPath => Path.Combine(MobilePwaDirectory, "config.auto.json");
    private static string StatePath => Path.Combine(AppDiagnostics.AppDirectory, "remote-setup.json");

    /// <summary>The firewall rule the admin script creates and Evaluate looks for.</summary>
    public static string FirewallRuleName(int port) => $"GalriVo Board-API {port}";

    /// <summary>Writes nothing to the log: the diagnostics window refreshes on every log line.</summary>
    public static RemoteSetupStatus Evaluate(int port)
    {
        var tailscaleIp = RemoteNetworkService.GetTailscaleIPv4();
        var lanIp = RemoteNetworkService.GetLanIPv4();
        var host = BoardApiHost.Instance;
        // A host running on another port counts as not running for this port.
        var running = host.IsRunning && host.Port == port;
        // The phone address prefers Tailscale over the LAN.
        var phoneIp = tailscaleIp ?? lanIp;
        return new RemoteSetupStatus
        {
            TailscaleIp = tailscaleIp,
            TailscaleApiUrl = tailscaleIp is null ? null : $"http://{tailscaleIp}:{port}",
            LanApiUrl = lanIp is null ? null : $"http://{lanIp}:{port}",
            MobilePwaUrl = running && phoneIp is not null ? $"http://{phoneIp}:{port}/mobile/" : null,
            UrlAclOk = RunNetsh($"http show urlacl url=http://+:{port}/", out var urlAcl) && urlAcl.Contains($":{port}/", StringComparison.Ordinal),
            FirewallOk = RunNetsh($"advfirewall firewall show rule name=\"{FirewallRuleName(port)}\"", out _),
            TailscaleInstalled = tailscaleIp is not null || IsTailscaleInstalled(),
            ApiRunning = running,
            PwaConfigExists = File.Exists(PwaConfigPath)
        };
    }

    /// <summary>The config the phone page reads at start: API address and token.</summary>
    public static void WritePwaAutoConfig(BoardApiSettings settings)
    {
        var ip = RemoteNetworkService.GetTailscaleIPv4() ?? RemoteNetworkService.GetLanIPv4();
        var config = new
        {
            apiBaseUrl = $"http://{(settings.ListenAllInterfaces && ip is not null ? ip : "localhost")}:{settings.Port}",
            apiToken = settings.ApiToken,
            writtenUtc = DateTime.UtcNow
        };
        Directory.CreateDirectory(MobilePwaDirectory);
        File.WriteAllText(PwaConfigPath, JsonSerializer.Serialize(config, JsonOptions));
    }

    /// <summary>Starts the admin script elevated; false when it is missing or UAC is refused.</summary>
    public static bool RunAdminSetupScript(int port)
    {
        var script = Path.Combine(AppDiagnostics.AppRootDirectory, "tools", "Setup-BoardApiUrlAcl.ps1");
        if (!File.Exists(script))
            return false;
        try
        {
            // Verb "runas" takes effect only with UseShellExecute true. A refused UAC prompt
            // throws Win32Exception. True means only that the script started, not that it
            // succeeded.
            Process.Start(new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -ExecutionPolicy Bypass -File \"{script}\" -Port {port}",
                UseShellExecute = true,
                Verb = "runas"
            });
            AppDiagnostics.Log("SETUP", $"Admin-Setup gestartet (Port {port})");
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            AppDiagnostics.LogException("SETUP", ex, "Admin-Setup");
            return false;
        }
    }

    /// <summary>Zips the phone page for upload to the web host; the token config stays out.</summary>
    public static string BuildHostingerPackage()
    {
        var source = MobilePwaDirectory;
        if (!File.Exists(Path.Combine(source, "index.html")))
            throw new FileNotFoundException("Die Handy-Seite fehlt: " + Path.Combine(source, "index.html"));

        var deploy = Path.Combine(source, "deploy");
        Directory.CreateDirectory(deploy);
        // The name has one-second resolution, so a second package within the same second meets an
        // existing file, and Create mode throws.
        var zipPath = Path.Combine(deploy, $"mobile-pwa-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                var name = Path.GetRelativePath(source, file);
                // deploy lies inside the source folder, so earlier packages are skipped rather
                // than zipped into the new one.
                if (name.StartsWith("deploy" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    || file == PwaConfigPath)
                    continue;
                // Entry names use '/' whatever the local separator is.
                zip.CreateEntryFromFile(file, name.Replace(Path.DirectorySeparatorChar, '/'));
            }
        }

        AppDiagnostics.Log("SETUP", "Hostinger-Paket erstellt: " + zipPath);
        return zipPath;
    }

    public static void OpenTailscaleDownload() => OpenUrl("https://tailscale.com/download/windows");

    public static void OpenTailscaleAndroidDownload() =>
        OpenUrl("https://play.google.com/store/apps/details?id=com.tailscale.ipn");

    public static RemoteSetupState LoadState()
    {
        try
        {
            if (File.Exists(StatePath))
                return JsonSerializer.Deserialize<RemoteSetupState>(File.ReadAllText(StatePath), JsonOptions) ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            AppDiagnostics.LogException("SETUP", ex, "Setup-Status nicht lesbar");
        }
        return new RemoteSetupState();
    }

    public static void MarkWizardCompleted()
    {
        Directory.CreateDirectory(AppDiagnostics.AppDirectory);
        // Load, then modify, then write, so that other fields already in the state file are kept.
        var state = LoadState();
        state.WizardCompletedUtc = DateTime.UtcNow;
        File.WriteAllText(StatePath, JsonSerializer.Serialize(state, JsonOptions));
    }

    private static bool IsTailscaleInstalled()
    {
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        // GetFolderPath returns "" when the folder is unavailable; without this check the path
        // would become relative.
        return programFiles.Length > 0 && File.Exists(Path.Combine(programFiles, "Tailscale", "tailscale.exe"));
    }

    /// <summary>True when netsh ran and found what was asked for; false where there is no netsh.</summary>
    private static bool RunNetsh(string arguments, out string output)
    {
        output = "";
        try
        {
            using var process = Process.Start(new ProcessStartInfo("netsh", arguments)
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            });
            if (process is null)
                return false;
            // Stdout is read to the end before waiting; otherwise a full pipe could stall netsh
            // until the 5 s timeout.
            output = process.StandardOutput.ReadToEnd();
            // A timeout or a nonzero exit both give false.
            return process.WaitForExit(5000) && process.ExitCode == 0;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }

    private static void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            AppDiagnostics.LogException("SETUP", ex, url);
        }
    }
}
