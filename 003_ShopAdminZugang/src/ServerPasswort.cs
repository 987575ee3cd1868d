using System.Diagnostics;
using System.IO;
using System.Text;

namespace ShopAdminZugang;

/// <summary>
/// Setzt das Admin-Passwort des Shops neu. Das Passwort wird NICHT als Befehlszeilen-Argument
/// uebergeben (waere sonst fuer andere Programme lesbar). Stattdessen wird die PHP-Anweisung samt
/// Passwort per SSH ueber die Standard-EINgabe (stdin) an "php" auf dem Server uebertragen; auf dem
/// Server wird dafuer keine Skriptdatei abgelegt. In config.php landet nur der bcrypt-Hash.
/// </summary>
public static class ServerPasswort
{
    public const string Host = "203.0.113.10";
    public const string Benutzer = "shopuser";
    public const string Port = "65002";

    /// <summary>Pfad der Shop-Konfiguration auf dem Server.</summary>
    public const string ConfigPfad = "/home/shopuser/domains/shop.example/public_html/shop/config.php";

    /// <summary>Ordner fuer Sicherungskopien, ausserhalb von public_html.</summary>
    public const string SicherungsOrdner = "/home/shopuser/shop-backups";

    public static string SchluesselPfad =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh", "id_ed25519_hostinger");

    /// <summary>
    /// Baut die per stdin gesendete PHP-Anweisung samt Passwort. Ablauf: config.php lesen →
    /// genau eine Zeile ADMIN_PASSWORD_HASH suchen → bcrypt-Hash erzeugen → Sicherungskopie
    /// ausserhalb von public_html anlegen → geaenderte Fassung als temporaere Datei im selben
    /// Ordner schreiben und auf Syntax pruefen → per rename ersetzen → config.php erneut lesen
    /// und mit password_verify gegenpruefen.
    /// Fehler werden niemals still als Erfolg gewertet; schlaegt die Gegenprobe fehl, wird aus
    /// der Kopie zurueckgerollt.
    /// </summary>
    public static string BaueSkript(string passwort, string configPfad, string sicherungsOrdner)
    {
        // Passwort und Pfade werden als Base64 in den PHP-Code eingebettet (je eine ASCII-Zeile) —
        // Sonderzeichen (\, ', ") koennen dadurch den PHP-Quelltext nicht zerlegen.
        string pwB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(passwort));
        // Base64 output uses only A-Z, a-z, 0-9, + / and =, so it can sit inside a single-quoted
        // PHP string unchanged.
        string pfadB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(configPfad));
        string sichOrdnerB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(sicherungsOrdner));

        var sb = new StringBuilder();
        sb.AppendLine("<?php");
        sb.AppendLine("$pw = base64_decode('" + pwB64 + "');");
        sb.AppendLine("$configPath = base64_decode('" + pfadB64 + "');");
        sb.AppendLine("$backupDir = base64_decode('" + sichOrdnerB64 + "');");
        sb.AppendLine("if (!is_file($configPath)) {");
        sb.AppendLine("    echo \"FEHLER:keine_config\";");
        sb.AppendLine("    exit;");
        sb.AppendLine("}");
        sb.AppendLine("$content = file_get_contents($configPath);");
        sb.AppendLine("if ($content === false) {");
        sb.AppendLine("    echo \"FEHLER:keine_config\";");
        sb.AppendLine("    exit;");
        sb.AppendLine("}");
        // Strenge Zeilen-Suche: genau EINE Zeile der Form define(...ADMIN_PASSWORD_HASH..., ...);
        // darf vorkommen, sonst Abbruch.
        sb.AppendLine("$pattern = '/^[ \\t]*define\\(\\s*[\\'\"]ADMIN_PASSWORD_HASH[\\'\"]\\s*,.*\\);[ \\t]*\\r?$/m';");
        sb.AppendLine("preg_match_all($pattern, $content, $matches, PREG_OFFSET_CAPTURE);");
        // Zero or several matching lines both abort: replacing by offset needs exactly one target,
        // and a duplicate define could leave the old hash in force.
        sb.AppendLine("if (count($matches[0]) !== 1) {");
        sb.AppendLine("    echo \"FEHLER:zeile_nicht_eindeutig\";");
        sb.AppendLine("    exit;");
        sb.AppendLine("}");
        sb.AppendLine("$oldLine = $matches[0][0][0];");
        sb.AppendLine("$pos = $matches[0][0][1];");
        sb.AppendLine("$len = strlen($oldLine);");
        sb.AppendLine("$hash = password_hash($pw, PASSWORD_DEFAULT);");
        // A hash containing a single quote would break the quoted define literal written below, so
        // it is refused before anything is touched.
        sb.AppendLine("if ($hash === false || strpos($hash, \"'\") !== false) {");
        sb.AppendLine("    echo \"FEHLER:hash\";");
        sb.AppendLine("    exit;");
        sb.AppendLine("}");
        // Was hinter ");" am Zeilenende steht, bleibt erhalten — es wird genau diese eine Zeile
        // ersetzt, nicht die ganze Datei neu aufgebaut.
        sb.AppendLine("$trail = '';");
        // Only what follows ");" on the matched line is kept, so a trailing comment survives; a
        // line ending in ");" keeps an empty trail.
        sb.AppendLine("if (preg_match('/\\);(.*)$/', $oldLine, $tm)) {");
        sb.AppendLine("    $trail = $tm[1];");
        sb.AppendLine("}");
        sb.AppendLine("$newLine = \"define('ADMIN_PASSWORD_HASH', '\" . $hash . \"');\" . $trail;");
        // substr_replace at the captured byte offset changes only that line; every other byte of
        // config.php stays identical.
        sb.AppendLine("$newContent = substr_replace($content, $newLine, $pos, $len);");
        // Sicherheitskopie zuerst, mit Zeitstempel im Namen — die Originaldatei bleibt dabei
        // unveraendert.
        sb.AppendLine("if (!is_dir($backupDir)) {");
        // Mode 0700 and recursive creation let the backup folder be created with its parents,
        // readable only by the owner.
        sb.AppendLine("    if (!@mkdir($backupDir, 0700, true)) {");
        sb.AppendLine("        echo \"FEHLER:sicherung\";");
        sb.AppendLine("        exit;");
        sb.AppendLine("    }");
        sb.AppendLine("}");
        // The second-resolution timestamp names each backup, e.g.
        // config-vor-passwort-20240131235959.php, so earlier copies are not overwritten except
        // within the same second.
        sb.AppendLine("$backupFile = $backupDir . '/config-vor-passwort-' . date('YmdHis') . '.php';");
        sb.AppendLine("if (!@copy($configPath, $backupFile)) {");
        sb.AppendLine("    echo \"FEHLER:sicherung\";");
        sb.AppendLine("    exit;");
        sb.AppendLine("}");
        sb.AppendLine("@chmod($backupFile, 0600);");
        // Neue Fassung zunaechst als temporaere Datei mit zufaelligem Namen im Ordner der
        // config.php schreiben, mit den Zugriffsrechten des Originals.
        sb.AppendLine("$configDir = dirname($configPath);");
        // 8 random bytes give a 16-character hex suffix, so two runs never collide on the
        // temporary name.
        sb.AppendLine("$tempName = 'config.php.neu-' . bin2hex(random_bytes(8));");
        sb.AppendLine("$tempPath = $configDir . '/' . $tempName;");
        sb.AppendLine("$origPerms = @fileperms($configPath);");
        sb.AppendLine("if (@file_put_contents($tempPath, $newContent) === false) {");
        sb.AppendLine("    echo \"FEHLER:schreiben\";");
        sb.AppendLine("    exit;");
        sb.AppendLine("}");
        sb.AppendLine("if ($origPerms !== false) {");
        // Masking with 0777 keeps only the permission bits of fileperms, dropping the file-type
        // bits.
        sb.AppendLine("    @chmod($tempPath, $origPerms & 0777);");
        sb.AppendLine("}");
        // Syntax vor dem Ersetzen pruefen; bei Fehler wird die temporaere Datei entfernt.
        sb.AppendLine("try {");
        // TOKEN_PARSE makes token_get_all throw on a parse error, so a broken file is caught
        // before it replaces the live configuration.
        sb.AppendLine("    token_get_all($newContent, TOKEN_PARSE);");
        sb.AppendLine("} catch (Throwable $e) {");
        sb.AppendLine("    @unlink($tempPath);");
        sb.AppendLine("    echo \"FEHLER:syntax\";");
        sb.AppendLine("    exit;");
        sb.AppendLine("}");
        // The temporary file lies in the same directory as config.php, so rename replaces it in
        // one step; no partly written config.php can ever be read.
        sb.AppendLine("if (!@rename($tempPath, $configPath)) {");
        sb.AppendLine("    @unlink($tempPath);");
        sb.AppendLine("    echo \"FEHLER:schreiben\";");
        sb.AppendLine("    exit;");
        sb.AppendLine("}");
        sb.AppendLine("$verifyContent = file_get_contents($configPath);");
        sb.AppendLine("if ($verifyContent === false) {");
        // From here on config.php has already been replaced, so every failure copies the backup
        // back before reporting.
        sb.AppendLine("    @copy($backupFile, $configPath);");
        sb.AppendLine("    echo \"FEHLER:gegenprobe\";");
        sb.AppendLine("    exit;");
        sb.AppendLine("}");
        sb.AppendLine("preg_match_all($pattern, $verifyContent, $vmatches);");
        sb.AppendLine("if (count($vmatches[0]) !== 1) {");
        sb.AppendLine("    @copy($backupFile, $configPath);");
        sb.AppendLine("    echo \"FEHLER:gegenprobe\";");
        sb.AppendLine("    exit;");
        sb.AppendLine("}");
        // The written line has the form define('ADMIN_PASSWORD_HASH', '<hash>'); so the hash is
        // read back between the single quotes and checked against the password itself.
        sb.AppendLine("if (!preg_match(\"/define\\(\\s*'ADMIN_PASSWORD_HASH'\\s*,\\s*'([^']+)'\\s*\\)/\", $vmatches[0][0], $hm)) {");
        sb.AppendLine("    @copy($backupFile, $configPath);");
        sb.AppendLine("    echo \"FEHLER:gegenprobe\";");
        sb.AppendLine("    exit;");
        sb.AppendLine("}");
        sb.AppendLine("if (!password_verify($pw, $hm[1])) {");
        sb.AppendLine("    @copy($backupFile, $configPath);");
        sb.AppendLine("    echo \"FEHLER:gegenprobe\";");
        sb.AppendLine("    exit;");
        sb.AppendLine("}");
        sb.AppendLine("echo \"OK\";");
        return sb.ToString();
    }

    /// <summary>
    /// Gibt (true,"OK") bei Erfolg oder (false, Fehlercode) bei Fehler zurueck. Bewusst KEINE
    /// Fehlermeldung aus dem Server wird nach aussen gereicht — nur feste Codes, die
    /// <see cref="Meldung"/> in Text umsetzt. Das Passwort wird in keinem Fall als
    /// Befehlszeilen-Argument uebergeben (siehe Hinweis oben).
    /// </summary>
    public static async Task<(bool Ok, string Code)> SetzenAsync(string passwort, CancellationToken ct)
    {
        string? ssh = FindExecutable("ssh.exe");
        if (ssh == null) return (false, "kein_ssh");
        if (!File.Exists(SchluesselPfad)) return (false, "kein_schluessel");

        // BatchMode=yes stops ssh from prompting for a password or passphrase, which would hang
        // with no console; accept-new stores an unknown host key on first contact but still
        // rejects a changed one.
        string args = $"-p {Port} -i \"{SchluesselPfad}\" -o BatchMode=yes " +
                      $"-o StrictHostKeyChecking=accept-new {Benutzer}@{Host} php";

        var psi = new ProcessStartInfo
        {
            FileName = ssh,
            Arguments = args,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            StandardOutputEncoding = Encoding.UTF8
        };

        using var proc = new Process();
        proc.StartInfo = psi;
        try
        {
            if (!proc.Start()) return (false, "verbindung");
        }
        catch
        {
            return (false, "kein_ssh");
        }

        string script = BaueSkript(passwort, ConfigPfad, SicherungsOrdner);
        try
        {
            await proc.StandardInput.WriteAsync(script);
            await proc.StandardInput.FlushAsync();
            // Closing stdin signals end of script; php reads the whole program from stdin and only
            // runs it after EOF.
            proc.StandardInput.Close();
        }
        catch (IOException)
        {
            // ssh exited before it read the whole script (no connection or login); its exit code
            // below says so.
        }

        // Both streams are drained concurrently so a full stderr pipe cannot block ssh while
        // waiting for exit.
        var readOut = proc.StandardOutput.ReadToEndAsync(ct);
        var readErr = proc.StandardError.ReadToEndAsync(ct);
        // The 60-second limit applies even if the caller never cancels; the linked token ends the
        // wait on whichever comes first.
        using var wallClockTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, wallClockTimeout.Token);
        try
        {
            await proc.WaitForExitAsync(linked.Token);
        }
        catch (OperationCanceledException)
        {
            // A killed run may already have replaced config.php, which is why the timeout message
            // tells the user to try the new password.
            try { proc.Kill(entireProcessTree: true); } catch { }
            return (false, "zeitlimit");
        }

        await readErr;  // wird nie nach aussen gereicht
        string stdout = (await readOut).Trim();

        // ssh itself exits with 255 on connection or authentication errors; script output is then
        // not considered.
        if (proc.ExitCode == 255) return (false, "verbindung");
        if (stdout == "OK") return (true, "OK");
        if (stdout.StartsWith("FEHLER:", StringComparison.Ordinal))
        {
            // The code after "FEHLER:" is passed on as is; Meldung maps unknown codes to its
            // default text.
            return (false, stdout["FEHLER:".Length..]);
        }
        return (false, "unerwartet");
    }

    public static string Meldung(string code) => code switch
    {
        "verbindung" => "Verbindung zum Server fehlgeschlagen. Ist SSH erreichbar und der Schlüssel in Hostinger eingetragen?",
        "kein_ssh" => "ssh.exe wurde nicht gefunden. Bitte den OpenSSH-Client unter Windows installieren.",
        "kein_schluessel" => "Der SSH-Schlüssel fehlt auf diesem PC. Zuerst die App „Hostinger SSH-Schlüssel“ nutzen.",
        "keine_config" => "Auf dem Server wurde die Shop-Konfigurationsdatei nicht gefunden.",
        "zeile_nicht_eindeutig" => "In der Konfiguration ist die Passwort-Zeile nicht eindeutig — bitte manuell prüfen lassen.",
        "hash" => "Das neue Passwort konnte serverseitig nicht verarbeitet werden.",
        "sicherung" => "Eine Sicherungskopie der Konfiguration konnte nicht angelegt werden — Abbruch aus Sicherheitsgründen.",
        "syntax" => "Die geänderte Konfiguration wäre ungültig — nichts wurde übernommen.",
        "schreiben" => "Die Konfiguration konnte auf dem Server nicht gespeichert werden.",
        "gegenprobe" => "Nach dem Speichern hat die Prüfung nicht bestanden — die alte Konfiguration wurde wiederhergestellt.",
        "zeitlimit" => "Der Server hat nicht rechtzeitig geantwortet. Bitte die Admin-Seite mit dem neuen Passwort testen; geht es nicht, gilt noch das alte.",
        "unerwartet" => "Unerwartete Antwort vom Server. Bitte später erneut versuchen.",
        _ => "Unbekannter Fehler."
    };

    private static string? FindExecutable(string name)
    {
        // Only ';' is used as separator, matching the Windows PATH format; empty entries are
        // skipped.
        string[] dirs = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries);
        foreach (string d in dirs)
        {
            string c = Path.Combine(d.Trim(), name);
            if (File.Exists(c)) return c;
        }
        // The System folder is checked last as a fallback when ssh.exe is not reachable through
        // PATH.
        string sys = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), name);
        return File.Exists(sys) ? sys : null;
    }
}
