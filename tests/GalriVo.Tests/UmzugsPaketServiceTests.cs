/*
 * Tests for the move package service, which exports the board, mail and tools folders plus
 * credentials into one file protected by a passphrase, and imports that file onto another machine.
 * Each test builds an "alt" and a "neu" folder tree under `Root` and gives the service a
 * credential store backed by a dictionary. `PaketVomAltenPc` writes four files and exports them.
 * The tests then check restored files, folders set aside, a wrong passphrase, empty input and
 * credential writes that are refused.
 */
using System.Security.Cryptography;
using GalriVo.Services;

namespace GalriVo.Tests;

public class UmzugsPaketServiceTests : TestRoot
{
    private const string Passphrase = "lange-genug-und-geheim";

    /// <summary>
    /// Credential store backed by a dictionary. When `Gesperrt` is set, `Write` throws, which
    /// proves that an import never wrote a credential.
    /// </summary>
    private sealed class SpeicherZugaenge : IUmzugsZugangStore
    {
        public Dictionary<string, UmzugsZugang> Werte { get; } = new();
        public bool Gesperrt { get; init; }

        public UmzugsZugang? Read(string target) => Werte.GetValueOrDefault(target);

        public void Write(string target, UmzugsZugang value)
        {
            if (Gesperrt)
                throw new InvalidOperationException("gesperrt");
            Werte[target] = value;
        }

        public void Delete(string target) => Werte.Remove(target);
    }

    private string Ordner(string pc, string name) => Path.Combine(Root, pc, name);

    /// <summary>
    /// The service gets the board, mail and tools roots of one machine folder, plus the credential
    /// store.
    /// </summary>
    private UmzugsPaketService Service(string pc, IUmzugsZugangStore zugaenge) =>
        new(Ordner(pc, "board"), Ordner(pc, "mail"), Ordner(pc, "werkzeuge"), zugaenge);

    private void Schreibe(string pc, string relativ, string inhalt)
    {
        var pfad = Path.Combine(Root, pc, relativ);
        Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);
        File.WriteAllText(pfad, inhalt);
    }

    private string PaketVomAltenPc(SpeicherZugaenge zugaenge)
    {
        Schreibe("alt", "board/board.json", "{}");
        Schreibe("alt", "board/dispatch/prompt-1.md", "Prompt");
        Schreibe("alt", "mail/accounts.json", "[]");
        Schreibe("alt", "werkzeuge/TextToSpeech/a.wav", "RIFF");
        var paket = Path.Combine(Root, "umzug.paket");
        // Export returns the number of files packed: one JSON file and one prompt in board, one
        // file in mail and one in the tools folder, 4 in total.
        Assert.Equal(4, Service("alt", zugaenge).Export(paket, Passphrase));
        return paket;
    }

    [Fact]
    public void Export_then_import_on_an_empty_pc_restores_files_and_credentials()
    {
        var alt = new SpeicherZugaenge();
        alt.Werte["GarveVik/Shop-Admin"] = new UmzugsZugang("admin", "shop-geheim");
        // Only the Shop-Admin credential is expected to arrive on the new machine. The target
        // under the other prefix is not carried over.
        alt.Werte["Fremd/Ziel"] = new UmzugsZugang("x", "nicht mitnehmen");
        var paket = PaketVomAltenPc(alt);
        var neu = new SpeicherZugaenge();

        var ergebnis = Service("neu", neu).Import(paket, Passphrase);

        Assert.Equal(4, ergebnis.DateiAnzahl);
        // The new machine had no data, so no folder had to be set aside.
        Assert.Empty(ergebnis.Sicherungsordner);
        Assert.Equal("Prompt", File.ReadAllText(Ordner("neu", "board/dispatch/prompt-1.md")));
        Assert.Equal("RIFF", File.ReadAllText(Ordner("neu", "werkzeuge/TextToSpeech/a.wav")));
        Assert.Equal(new UmzugsZugang("admin", "shop-geheim"), Assert.Single(neu.Werte).Value);
    }

    [Fact]
    public void Import_over_existing_data_sets_the_replaced_folders_aside()
    {
        var paket = PaketVomAltenPc(new SpeicherZugaenge());
        Schreibe("neu", "board/board.json", "vorher");

        var ergebnis = Service("neu", new SpeicherZugaenge()).Import(paket, Passphrase);

        var sicherung = Assert.Single(ergebnis.Sicherungsordner);
        // The old board folder is renamed to a sibling named "board-vor-umzug-" plus a suffix. The
        // package's board folder then takes its place.
        Assert.StartsWith(Ordner("neu", "board") + "-vor-umzug-", sicherung);
        Assert.Equal("vorher", File.ReadAllText(Path.Combine(sicherung, "board.json")));
        Assert.Equal("{}", File.ReadAllText(Ordner("neu", "board/board.json")));
    }

    [Fact]
    public void A_wrong_passphrase_throws_and_changes_nothing()
    {
        var paket = PaketVomAltenPc(new SpeicherZugaenge());
        Schreibe("neu", "board/board.json", "vorher");
        var neu = new SpeicherZugaenge();

        // A wrong passphrase fails the authentication tag check before anything is written.
        Assert.ThrowsAny<AuthenticationTagMismatchException>(() => Service("neu", neu).Import(paket, "eine-ganz-andere-phrase"));

        // After the failure, the new board folder still holds only its old board.json, no other
        // root folder was created, and no credential was stored.
        Assert.Equal(["board.json"], Directory.GetFileSystemEntries(Ordner("neu", "board")).Select(Path.GetFileName));
        Assert.Equal(["board"], Directory.GetDirectories(Path.Combine(Root, "neu")).Select(Path.GetFileName));
        Assert.Empty(neu.Werte);
    }

    [Fact]
    public void Empty_roots_and_no_credentials_are_no_data()
    {
        // No files in any root and no credentials means nothing to export, and the service throws
        // its own exception type.
        Assert.Throws<UmzugKeineDatenException>(() =>
            Service("leer", new SpeicherZugaenge()).Export(Path.Combine(Root, "x.paket"), Passphrase));
    }

    [Fact]
    public void ValidatePassphrase_rejects_short_and_blank_phrases()
    {
        Assert.Throws<ArgumentException>(() => UmzugsPaketService.ValidatePassphrase("kurz"));
        // Twenty spaces count as blank and are refused whatever the minimum length is.
        Assert.Throws<ArgumentException>(() => UmzugsPaketService.ValidatePassphrase(new string(' ', 20)));
        UmzugsPaketService.ValidatePassphrase(Passphrase);
    }

    [Fact]
    public void A_package_without_credentials_imports_through_a_store_that_refuses_writes()
    {
        var paket = PaketVomAltenPc(new SpeicherZugaenge());

        // The store throws on every write, yet the import succeeds, because a package without
        // credentials never calls `Write`.
        var ergebnis = Service("neu", new SpeicherZugaenge { Gesperrt = true }).Import(paket, Passphrase);

        Assert.Equal(4, ergebnis.DateiAnzahl);
    }

    [Fact]
    public void A_refused_credential_write_restores_the_targets_already_written()
    {
        var alt = new SpeicherZugaenge();
        alt.Werte["GarveVik/Beta-Ordner"] = new UmzugsZugang("beta", "eins");
        alt.Werte["GarveVik/Shop-Admin"] = new UmzugsZugang("admin", "zwei");
        var paket = PaketVomAltenPc(alt);
        var neu = new EinmalSchreibendeZugaenge();

        // The second credential write throws. The import must delete the credential already
        // written and must leave no board folder behind.
        Assert.Throws<InvalidOperationException>(() => Service("neu", neu).Import(paket, Passphrase));

        Assert.Empty(neu.Werte);
        Assert.False(Directory.Exists(Ordner("neu", "board")));
    }

    /// <summary>
    /// Credential store that accepts only one write. Every later write throws, to test rollback
    /// partway through an import.
    /// </summary>
    private sealed class EinmalSchreibendeZugaenge : IUmzugsZugangStore
    {
        public Dictionary<string, UmzugsZugang> Werte { get; } = new();

        public UmzugsZugang? Read(string target) => Werte.GetValueOrDefault(target);

        public void Write(string target, UmzugsZugang value)
        {
            if (Werte.Count > 0)
                throw new InvalidOperationException("voll");
            Werte[target] = value;
        }

        public void Delete(string target) => Werte.Remove(target);
    }
}
