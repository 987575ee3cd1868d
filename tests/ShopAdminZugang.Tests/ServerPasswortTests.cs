/*
 * Tests the PHP script built by `ServerPasswort.BaueSkript` by running it through the local `php`
 * against a config in a temporary folder. The tests check that only the hash line changes, that a
 * backup is written, and which error code comes back when the line is missing, repeated or the
 * file does not exist. They also check how `Meldung` turns codes into text.
 */
using System.Diagnostics;
using ShopAdminZugang;

namespace ShopAdminZugang.Tests;

/// <summary>
/// Runs the script that "Neues Passwort setzen" sends to the server's php, with the machine's
/// php reading it on stdin as SetzenAsync sends it.
/// </summary>
public sealed class ServerPasswortTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, and `Dispose` deletes it.
    /// </summary>
    private readonly string _ordner = Directory.CreateTempSubdirectory("shopadmin-").FullName;
    private string ConfigPfad => Path.Combine(_ordner, "shop", "config.php");
    private string SicherungsOrdner => Path.Combine(_ordner, "backups");

    public void Dispose() => Directory.Delete(_ordner, true);

    private static string Php(string skript)
    {
        var psi = new ProcessStartInfo("php")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        using var proc = Process.Start(psi)!;
        // Closing stdin after writing lets php reach the end of the script and run it. Stdout is
        // read to the end before `WaitForExit`, and the output is trimmed.
        proc.StandardInput.Write(skript);
        proc.StandardInput.Close();
        var ausgabe = proc.StandardOutput.ReadToEnd();
        proc.WaitForExit();
        return ausgabe.Trim();
    }

    private void SchreibeConfig(params string[] zeilen)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPfad)!);
        File.WriteAllText(ConfigPfad, string.Join("\n", zeilen) + "\n");
    }

    [Fact]
    public void Setzen_ersetzt_nur_die_Hash_Zeile_und_legt_eine_Sicherung_an()
    {
        SchreibeConfig("<?php", "define('DB_NAME', 'shop');", "define('ADMIN_PASSWORD_HASH', 'alt');", "$x = 1;");
        var vorher = File.ReadAllText(ConfigPfad);
        // The password holds a single quote, a double quote and a backslash, to test that the
        // script escapes them.
        const string passwort = "Neu-'\"\\Pass12";

        Assert.Equal("OK", Php(ServerPasswort.BaueSkript(passwort, ConfigPfad, SicherungsOrdner)));

        var zeilen = File.ReadAllLines(ConfigPfad);
        Assert.Equal(["<?php", "define('DB_NAME', 'shop');"], zeilen[..2]);
        Assert.Equal("$x = 1;", zeilen[3]);
        Assert.StartsWith("define('ADMIN_PASSWORD_HASH', '$", zeilen[2]);
        Assert.EndsWith("');", zeilen[2]);
        // Splitting on single quotes puts the hash value at index 3.
        var hash = zeilen[2].Split('\'')[3];
        // The password goes to `password_verify` as Base64, so its quotes cannot break the check
        // script.
        var b64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(passwort));
        Assert.Equal("ja", Php($"<?php echo password_verify(base64_decode('{b64}'), '{hash}') ? 'ja' : 'nein';"));
        var sicherung = Assert.Single(Directory.GetFiles(SicherungsOrdner, "config-vor-passwort-*.php"));
        Assert.Equal(vorher, File.ReadAllText(sicherung));
    }

    [Theory]
    [InlineData("define('DB_NAME', 'shop');")]
    [InlineData("define('ADMIN_PASSWORD_HASH', 'a');", "define(\"ADMIN_PASSWORD_HASH\", 'b');")]
    public void Ohne_eindeutige_Zeile_bleibt_config_unveraendert(params string[] zeilen)
    {
        SchreibeConfig(["<?php", .. zeilen]);
        var vorher = File.ReadAllText(ConfigPfad);

        Assert.Equal("FEHLER:zeile_nicht_eindeutig", Php(ServerPasswort.BaueSkript("Passwort-123", ConfigPfad, SicherungsOrdner)));
        Assert.Equal(vorher, File.ReadAllText(ConfigPfad));
        // When the line is not unique, the script also writes no backup folder.
        Assert.False(Directory.Exists(SicherungsOrdner));
    }

    [Fact]
    public void Ohne_config_meldet_keine_config()
    {
        Assert.Equal("FEHLER:keine_config", Php(ServerPasswort.BaueSkript("Passwort-123", ConfigPfad, SicherungsOrdner)));
    }

    [Fact]
    public void Meldung_setzt_bekannte_und_unbekannte_Codes_um()
    {
        Assert.Equal("Auf dem Server wurde die Shop-Konfigurationsdatei nicht gefunden.", ServerPasswort.Meldung("keine_config"));
        // An unknown code gives a general fallback message and does not throw.
        Assert.Equal("Unbekannter Fehler.", ServerPasswort.Meldung("gibt_es_nicht"));
    }
}
