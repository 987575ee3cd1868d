using System.Diagnostics;
using System.Formats.Tar;
using System.Security.Cryptography;
using System.Text;
using ShopAdminZugang;

namespace GalriVo.Services;

/// <summary>
/// hostinger-deploy.json beside board.json. Server, user, port and key default to the shop
/// server that ShopAdminZugang uses; the file may point them and the folders elsewhere.
/// </summary>
public sealed class HostingerDeploySettings
{
    public const string FileName = "hostinger-deploy.json";

    public string Host { get; set; } = ServerPasswort.Host;
    public string Port { get; set; } = ServerPasswort.Port;
    public string User { get; set; } = ServerPasswort.Benutzer;
    public string KeyPath { get; set; } = ServerPasswort.SchluesselPfad;

    /// <summary>The website project that Sync copies from; empty until it is entered.</summary>
    public string SourceFolder { get; set; } = "";

    /// <summary>The local copy of the website that Compare and Upload hold against the server.</summary>
    public string SiteFolder { get; set; } = Path.Combine(BoardStore.BoardRoot, "hostinger-webseite");

    /// <summary>The web root on the server: the folder that holds shop/config.php's shop folder.</summary>
    public string RemoteFolder { get; set; } = ServerPasswort.ConfigPfad[..ServerPasswort.ConfigPfad.LastIndexOf(
        "/" + HostingerWebsiteDeployService.ProtectedServerFile, StringComparison.Ordinal)];
}

/// <summary>
/// LorbeRo-Webseite: Sync copies the website from its project into the local site folder,
/// Compare lists the files the server lacks or holds in another version (read-only), Upload sends
/// those as one tar stream through ssh. The steps run ssh the way ServerPasswort.SetzenAsync does.
/// </summary>
public static class HostingerWebsiteDeployService
{
    /// <summary>Holds the shop's live password hash; no step ever sends it to the server.</summary>
    public const string ProtectedServerFile = "shop/config.php";

    private static readonly TimeSpan SshTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Loads the settings file again on every read.
    /// </summary>
    public static bool HasPrivateKey => File.Exists(LoadSettings().KeyPath);

    public static string ShopAdminZugangExe => FindSiblingExe("003_ShopAdminZugang", "ShopAdminZugang");

    public static string BetaZugangExe => FindSiblingExe("002_BetaZugang", "BetaZugang");

    private static string SettingsPath => ToolSettingsFile.PathOf(HostingerDeploySettings.FileName);

    private static HostingerDeploySettings LoadSettings() =>
        ToolSettingsFile.Load<HostingerDeploySettings>(HostingerDeploySettings.FileName);

    /// <summary>Writes the settings file when missing, creates the site folder and tests the connection.</summary>
    public static HostingerDeployStepResult ApplySetup() => RunStep((settings, log) =>
    {
        // The file is written only when missing, so values edited in it are never overwritten with
        // defaults.
        if (!File.Exists(SettingsPath))
            ToolSettingsFile.Save(HostingerDeploySettings.FileName, settings);
        Directory.CreateDirectory(settings.SiteFolder);
        log.AppendLine("Einstellungen: " + SettingsPath);
        log.AppendLine($"Server: {settings.User}@{settings.Host}:{settings.Port} · {settings.RemoteFolder}");
        log.AppendLine("Webseite lokal: " + settings.SiteFolder);
        log.AppendLine("Quelle für Sync: " + (settings.SourceFolder.Length > 0 ? settings.SourceFolder : "— (sourceFolder eintragen)"));
        var serverFiles = ListServerFiles(settings);
        return $"Einrichtung fertig — Verbindung steht, {serverFiles.Count} Dateien auf dem Server.";
    });

    public static HostingerDeployStepResult RunCompare() => RunStep((settings, log) =>
    {
        var changes = Compare(settings, log);
        return changes.Count == 0
            ? "Vergleich: Server ist aktuell."
            : $"Vergleich: {changes.Count(c => c.IsNew)} neu, {changes.Count(c => !c.IsNew)} geändert — „Upload“ lädt sie hoch.";
    });

    public static HostingerDeployStepResult RunSync() => RunStep(Sync);

    public static HostingerDeployStepResult RunUpload() => RunStep(Upload);

    public static HostingerDeployStepResult RunFullWorkflow() => RunStep((settings, log) =>
    {
        var sync = Sync(settings, log);
        // Sync must run first so that Upload compares the freshly copied site folder. Only the
        // returned message lists Upload first.
        return Upload(settings, log) + "\n" + sync;
    });

    /// <summary>Creates the key with ssh-keygen when it is missing and shows its folder.</summary>
    public static HostingerDeployStepResult OpenSshKeyTool() => RunStep((settings, log) =>
    {
        string message;
        if (File.Exists(settings.KeyPath))
        {
            message = "SSH-Schlüssel vorhanden: " + settings.KeyPath + ".pub — in Hostinger unter SSH-Zugang eingetragen?";
        }
        else
        {
            var keygen = FindExecutable("ssh-keygen") ?? throw new StepFailedException(ServerPasswort.Meldung("kein_ssh"));
            Directory.CreateDirectory(Path.GetDirectoryName(settings.KeyPath)!);
            var psi = new ProcessStartInfo { FileName = keygen, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            // An empty -N argument creates the key without a passphrase. BatchMode=yes in RunSsh
            // cannot prompt for one.
            foreach (var arg in new[] { "-t", "ed25519", "-N", "", "-C", "galrivo-deploy", "-f", settings.KeyPath })
                psi.ArgumentList.Add(arg);
            using var proc = Process.Start(psi)!;
            // Reading stdout to the end before WaitForExit keeps ssh-keygen from blocking on a
            // full pipe.
            log.Append(proc.StandardOutput.ReadToEnd());
            proc.WaitForExit();
            if (proc.ExitCode != 0 || !File.Exists(settings.KeyPath))
                throw new StepFailedException("SSH-Schlüssel konnte nicht erzeugt werden: " + settings.KeyPath);
            message = "SSH-Schlüssel erzeugt: " + settings.KeyPath + ".pub — den öffentlichen Schlüssel in Hostinger unter SSH-Zugang eintragen.";
        }

        StartShell(Path.GetDirectoryName(settings.KeyPath)!);
        return message;
    });

    public static bool OpenShopAdminZugang() => StartShell(ShopAdminZugangExe);

    public static bool OpenBetaZugang() => StartShell(BetaZugangExe);

    private static HostingerDeployStepResult RunStep(Func<HostingerDeploySettings, StringBuilder, string> step)
    {
        var log = new StringBuilder();
        try
        {
            var message = step(LoadSettings(), log);
            return new HostingerDeployStepResult { Success = true, Message = message, Log = log.ToString().TrimEnd() };
        }
        catch (Exception ex) when (ex is StepFailedException or IOException or UnauthorizedAccessException)
        {
            return new HostingerDeployStepResult { Success = false, Message = ex.Message, Log = log.ToString().TrimEnd() };
        }
    }

    private static string Sync(HostingerDeploySettings settings, StringBuilder log)
    {
        if (settings.SourceFolder.Length == 0 || !Directory.Exists(settings.SourceFolder))
            throw new StepFailedException($"Quellordner der Webseite fehlt: „{settings.SourceFolder}“ — in {SettingsPath} unter sourceFolder eintragen.");

        var copied = 0;
        foreach (var (relative, source) in LocalFiles(settings.SourceFolder))
        {
            var target = Path.Combine(settings.SiteFolder, relative);
            // Files already identical by content are not copied. Files removed from the source
            // stay in the site folder, because Sync never deletes.
            if (File.Exists(target) && Md5(target) == Md5(source))
                continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(source, target, overwrite: true);
            log.AppendLine("übernommen: " + relative);
            copied++;
        }

        return copied == 0
            ? "Sync: Webseite ist bereits aktuell."
            : $"Sync: {copied} Dateien aus {settings.SourceFolder} übernommen.";
    }

    private static string Upload(HostingerDeploySettings settings, StringBuilder log)
    {
        var changes = Compare(settings, log);
        if (changes.Count == 0)
            return "Upload: Server ist aktuell — nichts hochzuladen.";

        // Only the changed files go into the archive, and tar overwrites them in place. Files that
        // exist only on the server are left alone.
        RunSsh(settings, $"cd {Quote(settings.RemoteFolder)} && tar -xf -", input =>
        {
            // leaveOpen keeps stdin open for RunSsh, which closes it itself. Disposing the writer
            // adds the archive's end blocks before that close.
            using var tar = new TarWriter(input, TarEntryFormat.Pax, leaveOpen: true);
            foreach (var change in changes)
                tar.WriteEntry(change.LocalPath, change.Relative);
        });
        return $"Upload: {changes.Count} Dateien hochgeladen ({changes.Count(c => c.IsNew)} neu, {changes.Count(c => !c.IsNew)} geändert); {ProtectedServerFile} bleibt unverändert.";
    }

    private static List<FileChange> Compare(HostingerDeploySettings settings, StringBuilder log)
    {
        if (!Directory.Exists(settings.SiteFolder))
            throw new StepFailedException("Lokaler Webseiten-Ordner fehlt: " + settings.SiteFolder + " — zuerst „Sync“.");

        var serverFiles = ListServerFiles(settings);
        var changes = new List<FileChange>();
        foreach (var (relative, local) in LocalFiles(settings.SiteFolder))
        {
            // Relative paths use '/' here, so this ordinal match keeps config.php out of both the
            // change list and the archive.
            if (relative == ProtectedServerFile)
                continue;
            var isNew = !serverFiles.TryGetValue(relative, out var serverHash);
            if (!isNew && serverHash == Md5(local))
                continue;
            changes.Add(new FileChange(relative, local, isNew));
            log.AppendLine((isNew ? "neu: " : "geändert: ") + relative);
        }

        return changes;
    }

    /// <summary>Relative path (with '/') to MD5 of every file under the server's web root.</summary>
    private static Dictionary<string, string> ListServerFiles(HostingerDeploySettings settings)
    {
        // "{{}}" is the escaped "{}" of find. With "+", find passes many files to each md5sum
        // call.
        var output = RunSsh(settings, $"cd {Quote(settings.RemoteFolder)} && find . -type f -exec md5sum {{}} +", null);
        // Ordinal, because paths on the server are case-sensitive.
        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        // md5sum prints "<32 hex>  ./path" per file.
        foreach (var line in output.Split('\n'))
        {
            // Lines not in this exact shape are skipped, so their files count as missing from the
            // server and are uploaded as new.
            if (line.Length > 36 && line[32..36] == "  ./")
                files[line[36..].TrimEnd('\r')] = line[..32];
        }

        return files;
    }

    private static string RunSsh(HostingerDeploySettings settings, string command, Action<Stream>? writeInput)
    {
        var ssh = FindExecutable("ssh") ?? throw new StepFailedException(ServerPasswort.Meldung("kein_ssh"));
        if (!File.Exists(settings.KeyPath))
            throw new StepFailedException(ServerPasswort.Meldung("kein_schluessel") + "\n" + settings.KeyPath);

        var psi = new ProcessStartInfo
        {
            FileName = ssh,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8
        };
        // Same options as ServerPasswort.SetzenAsync: no prompts, unknown host keys stored once.
        foreach (var arg in new[] { "-p", settings.Port, "-i", settings.KeyPath, "-o", "BatchMode=yes",
                     "-o", "StrictHostKeyChecking=accept-new", settings.User + "@" + settings.Host, command })
            psi.ArgumentList.Add(arg);

        using var proc = Process.Start(psi) ?? throw new StepFailedException(ServerPasswort.Meldung("verbindung"));
        // Both outputs are drained before stdin is written. Otherwise ssh could stall on a full
        // stdout or stderr pipe while this side blocks writing a large archive.
        var readOut = proc.StandardOutput.ReadToEndAsync();
        var readErr = proc.StandardError.ReadToEndAsync();
        try
        {
            writeInput?.Invoke(proc.StandardInput.BaseStream);
            // Closing stdin sends end-of-file, which lets "tar -xf -" finish and ssh exit.
            proc.StandardInput.Close();
        }
        catch (IOException)
        {
            // ssh ended before it took all input; its exit code and stderr tell why.
        }

        if (!proc.WaitForExit(SshTimeout))
        {
            // The process may exit between the timeout and the kill.
            try { proc.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            throw new StepFailedException("Der Server hat nicht rechtzeitig geantwortet.");
        }

        var error = readErr.Result.Trim();
        // ssh returns 255 for its own failures, such as connection or key errors. Other non-zero
        // codes come from the remote command.
        if (proc.ExitCode == 255)
            throw new StepFailedException(ServerPasswort.Meldung("verbindung") + "\n" + error);
        if (proc.ExitCode != 0)
            throw new StepFailedException($"Befehl auf dem Server fehlgeschlagen (Code {proc.ExitCode}): {error}");
        return readOut.Result;
    }

    private static IEnumerable<(string Relative, string FullPath)> LocalFiles(string root) =>
        Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Select(path => (Relative: Path.GetRelativePath(root, path).Replace('\\', '/'), FullPath: path))
            .OrderBy(file => file.Relative, StringComparer.Ordinal);

    private static string Md5(string path)
    {
        using var stream = File.OpenRead(path);
        // Lower-case hex so the result compares equal to md5sum's output.
        return Convert.ToHexString(MD5.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>A single-quoted argument for the server's shell.</summary>
    private static string Quote(string value) => "'" + value.Replace("'", "'\\''") + "'";

    /// <summary>PATH first (ssh.exe on Windows), then Windows' own OpenSSH folder.</summary>
    private static string? FindExecutable(string name)
    {
        if (ExecutableSearch.FindOnPath(name + ".exe", name) is { } onPath)
            return onPath;

        var system = Environment.GetFolderPath(Environment.SpecialFolder.System);
        var openSsh = Path.Combine(system, "OpenSSH", name + ".exe");
        // GetFolderPath returns an empty string where the System folder does not exist.
        return system.Length > 0 && File.Exists(openSsh) ? openSsh : null;
    }

    /// <summary>
    /// The sibling program beside GalriVo when installed together, else its build output in the
    /// same source tree; the first candidate names the program when none exists.
    /// </summary>
    private static string FindSiblingExe(string folder, string name)
    {
        var beside = Path.Combine(AppContext.BaseDirectory, name + ".exe");
        if (File.Exists(beside))
            return beside;
        // Walks up from the program folder to find the sibling's build output, trying Release
        // before Debug in each folder.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            foreach (var configuration in new[] { "Release", "Debug" })
            {
                var exe = Path.Combine(dir.FullName, folder, "src", "bin", configuration, "net8.0-windows", name + ".exe");
                if (File.Exists(exe))
                    return exe;
            }
        }

        // Returned even when missing, and StartShell then reports false.
        return beside;
    }

    private static bool StartShell(string path)
    {
        // A missing target yields false instead of an exception from the shell.
        if (!File.Exists(path) && !Directory.Exists(path))
            return false;
        try
        {
            Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
            return true;
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            AppDiagnostics.LogException("DEPLOY", ex, path);
            return false;
        }
    }

    private sealed record FileChange(string Relative, string LocalPath, bool IsNew);

    private sealed class StepFailedException(string message) : Exception(message);
}
