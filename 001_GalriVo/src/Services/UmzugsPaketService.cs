/*
 * Export reads the stored credentials, zips every file of the board, mail and tool folders under
 * those three prefixes into memory, adds the credentials as one JSON entry, encrypts the zip and
 * writes a header followed by the ciphertext. Import checks the header, decrypts, writes the
 * credentials first, then sets each existing non-empty folder aside under a timestamped name and
 * extracts that prefix's entries into it. If the credential step throws, no folder has been moved
 * yet.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BetaZugang;
using ShopAdminZugang;

namespace GalriVo.Services;

/// <summary>The stored user name and secret of one credential target.</summary>
public sealed record UmzugsZugang(string? Benutzername, string? Geheimnis);

/// <summary>There is nothing to pack: no file in any data folder and no stored credential.</summary>
public sealed class UmzugKeineDatenException()
    : InvalidOperationException("Es wurden keine Daten für den Umzug gefunden.");

/// <param name="DateiAnzahl">Files written.</param>
/// <param name="Sicherungsordner">Where the data that the import replaced was set aside.</param>
public sealed record UmzugsImportErgebnis(int DateiAnzahl, IReadOnlyList<string> Sicherungsordner);

/// <summary>
/// The migration package ("Umzug"): the board, mail and tool data and the credentials of the
/// sibling programs, packed into one file that is encrypted with AES-GCM under a key derived from
/// the passphrase. Import decrypts the whole package before it touches the disk, so a wrong
/// passphrase (AuthenticationTagMismatchException) changes nothing.
/// </summary>
public sealed class UmzugsPaketService(string boardRoot, string mailRoot, string werkzeugeRoot, IUmzugsZugangStore zugaenge)
{
    /// <summary>The credential targets of BetaZugang (002) and ShopAdminZugang (003).</summary>
    public static readonly string[] ZugangsZiele =
        [ZugangsTresor.ZielBetaOrdner, ZugangsTresor.ZielBetaZugangscode, "GarveVik/Shop-Admin"];

    /// <summary>
    /// Export and Import do not check this length themselves; ValidatePassphrase must be called
    /// before them.
    /// </summary>
    public const int MinPassphraseLaenge = 12;

    /// <summary>
    /// Kennung is written as the file's first bytes and is also passed to AES-GCM as associated
    /// data, so a changed marker fails authentication.
    /// </summary>
    private static readonly byte[] Kennung = "GVUMZUG1"u8.ToArray();
    /// <summary>
    /// The header is 8 + 16 + 12 + 16 = 52 bytes before the ciphertext; changing any of these
    /// lengths makes existing packages unreadable.
    /// </summary>
    private const int SaltLaenge = 16;
    private const int NonceLaenge = 12;
    private const int TagLaenge = 16;
    private const int Iterationen = 600_000;
    /// <summary>
    /// This entry sits at the zip root, outside the board/, mail/ and werkzeuge/ prefixes, so
    /// Import's folder loop never extracts it.
    /// </summary>
    private const string ZugaengeEintrag = "zugaenge.json";

    private readonly (string Name, string Pfad)[] _ordner =
        [("board", boardRoot), ("mail", mailRoot), ("werkzeuge", werkzeugeRoot)];

    /// <summary>
    /// The tool root is the parent of the text-to-speech output folder.
    /// </summary>
    public static UmzugsPaketService ForCurrentUser() => new(
        BoardStore.BoardRoot,
        MailAccountStore.DefaultRoot,
        // The tools' own output (TextToSpeech …) lies under Documents\AgentBoard.
        Path.GetDirectoryName(TextToSpeechService.OutputDirectory)!,
        new TresorZugangStore());

    public static void ValidatePassphrase(string passphrase)
    {
        if (string.IsNullOrWhiteSpace(passphrase) || passphrase.Length < MinPassphraseLaenge)
            throw new ArgumentException($"Die Passphrase muss mindestens {MinPassphraseLaenge} Zeichen lang sein.");
    }

    /// <summary>Writes the package and returns the number of files in it.</summary>
    public int Export(string path, string passphrase)
    {
        var dateien = 0;
        var zugangsListe = new Dictionary<string, UmzugsZugang>();
        foreach (var zugangsZiel in ZugangsZiele)
        {
            if (zugaenge.Read(zugangsZiel) is { } zugang)
                zugangsListe[zugangsZiel] = zugang;
        }

        using var klartext = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed, which is when the
        // zip is completed; only after that does ToArray return a whole zip.
        using (var zip = new ZipArchive(klartext, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, ordner) in _ordner)
            {
                if (!Directory.Exists(ordner))
                    continue;
                foreach (var datei in Directory.EnumerateFiles(ordner, "*", SearchOption.AllDirectories))
                {
                    // For example, the file mail\a\b.json becomes the entry "mail/a/b.json";
                    // Import removes "mail/" again.
                    var eintrag = name + "/" + Path.GetRelativePath(ordner, datei).Replace('\\', '/');
                    zip.CreateEntryFromFile(datei, eintrag);
                    dateien++;
                }
            }
            // This check runs while the zip is still open, so when nothing is found the exception
            // leaves no file behind.
            if (dateien == 0 && zugangsListe.Count == 0)
                throw new UmzugKeineDatenException();
            if (zugangsListe.Count > 0)
            {
                using var s = zip.CreateEntry(ZugaengeEintrag).Open();
                JsonSerializer.Serialize(s, zugangsListe);
            }
        }

        // Salt and nonce are new random values for each export, so each package has its own key.
        var salt = RandomNumberGenerator.GetBytes(SaltLaenge);
        var nonce = RandomNumberGenerator.GetBytes(NonceLaenge);
        var daten = klartext.ToArray();
        var geheim = new byte[daten.Length];
        var tag = new byte[TagLaenge];
        using (var aes = new AesGcm(Schluessel(passphrase, salt), TagLaenge))
            aes.Encrypt(nonce, daten, geheim, tag, Kennung);
        // Only this copy of the plaintext is cleared.
        CryptographicOperations.ZeroMemory(daten);

        // File.Create replaces a file that already exists at the path.
        using var paket = File.Create(path);
        paket.Write(Kennung);
        paket.Write(salt);
        paket.Write(nonce);
        paket.Write(tag);
        paket.Write(geheim);
        return dateien;
    }

    public UmzugsImportErgebnis Import(string path, string passphrase)
    {
        var paket = File.ReadAllBytes(path);
        var kopf = Kennung.Length + SaltLaenge + NonceLaenge + TagLaenge;
        // A file shorter than the 52-byte header, or one with a different marker, is rejected
        // before any key is derived.
        if (paket.Length < kopf || !paket.AsSpan(0, Kennung.Length).SequenceEqual(Kennung))
            throw new InvalidDataException("Die Datei ist kein Umzugspaket.");
        var salt = paket.AsSpan(Kennung.Length, SaltLaenge);
        var nonce = paket.AsSpan(Kennung.Length + SaltLaenge, NonceLaenge);
        var tag = paket.AsSpan(Kennung.Length + SaltLaenge + NonceLaenge, TagLaenge);
        var geheim = paket.AsSpan(kopf);
        var daten = new byte[geheim.Length];
        using (var aes = new AesGcm(Schluessel(passphrase, salt), TagLaenge))
            aes.Decrypt(nonce, geheim, tag, daten, Kennung);

        // The archive is only opened after Decrypt has succeeded.
        using var zip = new ZipArchive(new MemoryStream(daten), ZipArchiveMode.Read);
        SchreibeZugaenge(zip.GetEntry(ZugaengeEintrag));

        var sicherungen = new List<string>();
        var dateien = 0;
        // One stamp is used for every folder in the same import, so the backups can be recognised
        // as belonging together.
        var stempel = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        foreach (var (name, ordner) in _ordner)
        {
            var eintraege = zip.Entries.Where(e => e.FullName.StartsWith(name + "/", StringComparison.Ordinal)).ToList();
            if (eintraege.Count == 0)
                continue;
            if (Directory.Exists(ordner) && Directory.EnumerateFileSystemEntries(ordner).Any())
            {
                // Trimming the trailing separator makes the suffix part of the folder name (for
                // example "board-vor-umzug-" plus the stamp) instead of creating a subfolder. A
                // missing or empty folder is filled without a backup.
                var sicherung = Path.TrimEndingDirectorySeparator(ordner) + "-vor-umzug-" + stempel;
                Directory.Move(ordner, sicherung);
                sicherungen.Add(sicherung);
            }
            foreach (var eintrag in eintraege)
            {
                // name.Length + 1 removes the prefix and its slash.
                var ziel = Path.Combine(ordner, eintrag.FullName[(name.Length + 1)..]);
                Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
                eintrag.ExtractToFile(ziel, overwrite: true);
                dateien++;
            }
        }
        return new UmzugsImportErgebnis(dateien, sicherungen);
    }

    /// <summary>
    /// Writes only the targets the package holds. When one write fails, the targets already
    /// written get their earlier value back (or are deleted when they had none).
    /// </summary>
    private void SchreibeZugaenge(ZipArchiveEntry? eintrag)
    {
        // A package without credentials leaves the stored credentials unchanged.
        if (eintrag is null)
            return;
        Dictionary<string, UmzugsZugang> liste;
        using (var s = eintrag.Open())
            liste = JsonSerializer.Deserialize<Dictionary<string, UmzugsZugang>>(s) ?? [];
        var geschrieben = new List<(string Ziel, UmzugsZugang? Vorher)>();
        try
        {
            foreach (var (ziel, zugang) in liste)
            {
                var vorher = zugaenge.Read(ziel);
                zugaenge.Write(ziel, zugang);
                // A target is recorded only after its Write has succeeded, so the rollback covers
                // only the writes that actually took place.
                geschrieben.Add((ziel, vorher));
            }
        }
        catch
        {
            foreach (var (ziel, vorher) in geschrieben)
            {
                if (vorher is null)
                    zugaenge.Delete(ziel);
                else
                    zugaenge.Write(ziel, vorher);
            }
            // Rethrowing stops Import before any folder is moved.
            throw;
        }
    }

    /// <summary>
    /// 32 bytes give an AES-256 key.
    /// </summary>
    private static byte[] Schluessel(string passphrase, ReadOnlySpan<byte> salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(passphrase), salt, Iterationen, HashAlgorithmName.SHA256, 32);

    /// <summary>The Windows credential store, through the sibling programs' own credential code.</summary>
    private sealed class TresorZugangStore : IUmzugsZugangStore
    {
        private const uint CredTypeGeneric = 1;

        public UmzugsZugang? Read(string target)
        {
            var (benutzername, geheimnis) = ZugangsTresor.Lesen(target);
            // A target that has neither a name nor a secret counts as absent, so it is left out of
            // the export and deleted on rollback.
            return benutzername is null && geheimnis is null ? null : new UmzugsZugang(benutzername, geheimnis);
        }

        /// <summary>
        /// Null parts are stored as empty strings.
        /// </summary>
        public void Write(string target, UmzugsZugang value) =>
            ZugangsTresor.Speichern(target, value.Benutzername ?? "", value.Geheimnis ?? "");

        public void Delete(string target)
        {
            // A failed delete throws, and that exception ends the rollback loop.
            if (!PasswortTresor.CredDeleteW(target, CredTypeGeneric, 0))
                throw new InvalidOperationException("Zugang konnte nicht gelöscht werden: " + target);
        }
    }
}
